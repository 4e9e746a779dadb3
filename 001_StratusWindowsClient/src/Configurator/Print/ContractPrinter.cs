/*
 * Writes a ConsoleOutput to the console. It prints a blank line, then each section's upper-cased,
 * bracketed heading followed by its items. A blank line separates sections, but none follows the
 * last.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace Stratus.WindowsClient.Configurator.Print
{
    static class ContractPrinter
    {
        public static void Print(ConsoleOutput consoleOutput)
        {
            PrintHeadingMargin();

            var lastSection = consoleOutput.Sections?.LastOrDefault();

            foreach (var section in consoleOutput.Sections ?? new List<ConsoleOutputSection>())
            {
                PrintHeading(section.Name);
                PrintSections(section.Items, section.PrintMode);

                // Compared by reference, since the section class defines no equality. A section
                // object that also appears earlier in the list gets no trailing blank line there
                // either.
                if (section != lastSection)
                {
                    PrintHeadingMargin();
                }
            }
        }

        private static void PrintHeading(string? name)
        {
            // Example: "Success" prints "[  SUCCESS  ]". A null name prints the fallback text,
            // which is not upper-cased because ?? applies after ToUpper.
            PrintLine($"[  {name?.ToUpper() ?? "Unnamed Contract Printer"}  ]");
        }

        private static void PrintSections(IEnumerable<string> sectionItems, ConsoleOutputSection.SectionPrintMode printMode)
        {
            foreach (var line in sectionItems)
            {
                PrintBullet(line, printMode);
            }
        }

        private static void PrintBullet(string line, ConsoleOutputSection.SectionPrintMode printMode)
        {
            switch (printMode)
            {
                case ConsoleOutputSection.SectionPrintMode.Bullets:
                    PrintLine($"- {line}");
                    break;
                case ConsoleOutputSection.SectionPrintMode.Raw:
                // Raw and any undefined enum value print the line unchanged, and a null line
                // prints as an empty line.
                default:
                    PrintLine(line ?? "");
                    break;
            }
        }

        private static void PrintHeadingMargin()
        {
            PrintLine("");
        }

        private static void PrintLine(string output)
        {
            Console.WriteLine(output);
        }
    }
}
