/*
 * Turns a configuration response into console sections. Results are split into a Success list and
 * a Failure list of their response texts, and a single failure line is substituted when the result
 * list is present but empty. ConsoleOutput and ConsoleOutputSection, declared here, are the plain
 * data handed to the printer.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Service.Configurator.Contracts;
using Shared.Debug;

namespace Stratus.WindowsClient.Configurator.Print
{
    static class ConfigurationContractPrint
    {
        public static ConsoleOutput GetOutput(ConfigurationResponseContract contract)
        {
            Log.Debug($"Contract: {contract}");

            var consoleOutputSections = new List<ConsoleOutputSection>();

            // A null entry, or one whose Success is false, counts as a failure, and a missing
            // Response becomes an empty string. The two filters are exact complements, so every
            // entry lands in exactly one list. Example: three results with two successes give a
            // Success section of 2 items and a Failure section of 1.
            var successes = contract.Results
                ?.FindAll(resultContract => resultContract?.Success ?? false)
                .Select(resultContract => resultContract?.Response ?? "")
                .ToList();

            if (successes?.Count > 0)
            {
                consoleOutputSections.Add(SuccessSection(successes));
            }

            var failures = contract.Results
                ?.FindAll(resultContract => !(resultContract?.Success ?? false))
                .Select(resultContract => resultContract?.Response ?? "")
                .ToList();

            if (failures?.Count > 0)
            {
                consoleOutputSections.Add(FailureSection(failures));
            }

            // When Results is null both counts are null, the lifted sum is null and the comparison
            // is false, so no fallback is added. Only an empty list (0 + 0) reaches this branch.
            if (successes?.Count + failures?.Count == 0)
            {
                Log.Info("No valid configuration option provided.");

                consoleOutputSections.Add(FailureSection(new List<string>
                {
                    "No valid configuration option provided."
                }));
            }

            return new ConsoleOutput
            {
                Sections = consoleOutputSections
            };
        }

        private static ConsoleOutputSection SuccessSection(List<string> successes)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = "Success",
                Items = successes
            };
        }

        private static ConsoleOutputSection FailureSection(List<string> failures)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = "Failure",
                Items = failures
            };
        }
    }

    class ConsoleOutput
    {
        public List<ConsoleOutputSection>? Sections { get; set; }
    }

    class ConsoleOutputSection
    {
        public enum SectionPrintMode
        {
            Bullets,
            Raw
        }

        public string? Name { get; set; }

        /// <summary>
        /// Defaults to Raw, so a section built without setting a mode prints its items without
        /// bullets.
        /// </summary>
        public SectionPrintMode PrintMode { get; set; } = SectionPrintMode.Raw;

        public List<string> Items { get; set; } = new List<string>();
    }
}
