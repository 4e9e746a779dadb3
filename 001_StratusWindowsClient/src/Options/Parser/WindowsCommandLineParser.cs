/*
 * Wraps the CommandLine library so the client can parse its verbs and produce Windows-styled help
 * text. The Parse overloads only turn their type parameters into a Type array for ParseArguments,
 * which runs the shared parser and hands the result to ParseGeneric. ParseGeneric maps the first
 * parse error to a WindowsParsedResult and builds help through CreateHelp. CreateHelp renders the
 * library's help with a WindowsSentenceBuilder and then rewrites the string in order: heading
 * swap, NewLineFix, HelpDashesFix. The result, the help string and the output writer all go into a
 * WindowsParser.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options.Parser;

public static class WindowsCommandLineParser
{
    private const int MaxDisplayWidth = 200;
    private const string ExamplePostSuffix = "";

    /// <summary>
    /// HelpWriter is null so the library never prints help itself; CreateHelp returns it as a
    /// string instead.
    /// </summary>
    private static readonly CommandLine.Parser Parser = new(settings => settings.HelpWriter = null);

    public static WindowsParser<object> Parse<T1>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1));
    }

    public static WindowsParser<object> Parse<T1, T2>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2));
    }

    public static WindowsParser<object> Parse<T1, T2, T3>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3));
    }

    public static WindowsParser<object> Parse<T1, T2, T3, T4>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4));
    }

    public static WindowsParser<object> Parse<T1, T2, T3, T4, T5>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5));
    }

    public static WindowsParser<object> Parse<T1, T2, T3, T4, T5, T6>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6));
    }

    public static WindowsParser<object> Parse<T1, T2, T3, T4, T5, T6, T7>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6),
            typeof(T7));
    }

    private static WindowsParser<object> ParseArguments(IEnumerable<string> args, TextWriter output,
        params System.Type[] types)
    {
        var parsed = Parser.ParseArguments(args, types);
        return ParseGeneric(parsed, output, types);
    }

    private static WindowsParser<T> ParseGeneric<T>(ParserResult<T> parsed, TextWriter output, System.Type[] types)
    {
        var result = WindowsParsedResult.Success;
        // Only the first error's tag decides the result: no verb and a version request get their
        // own values, any other error counts as Error, and a successful parse leaves Success.
        parsed.WithNotParsed(errors =>
        {
            switch (errors.First()?.Tag)
            {
                case ErrorType.NoVerbSelectedError:
                    result = WindowsParsedResult.NoVerb;
                    break;
                case ErrorType.VersionRequestedError:
                    result = WindowsParsedResult.VersionRequested;
                    break;
                default:
                    result = WindowsParsedResult.Error;
                    break;
            }
        });
        // Help is built even on success, so the WindowsParser always carries a help string.
        return new WindowsParser<T>(result, parsed, CreateHelp(parsed, result), output, types);
    }

    private static string CreateHelp<T>(ParserResult<T> parsed, WindowsParsedResult res)
    {
        var newBuilder = SentenceBuilder.Create();
        var windowsBuilder = new WindowsSentenceBuilder();

        // The callback copies the library's default settings into a HelpText that uses the Windows
        // sentence builder, widens it to MaxDisplayWidth and lets the default handler add parse
        // errors; examples with null help text get an empty string.
        var helpText = HelpText.AutoBuild(parsed, current =>
        {
            var helpParser = new HelpText(windowsBuilder)
            {
                Copyright = current.Copyright,
                Heading = current.Heading,
                AdditionalNewLineAfterOption = current.AdditionalNewLineAfterOption,
                AddDashesToOption = current.AddDashesToOption,
                MaximumDisplayWidth = MaxDisplayWidth,
                AddEnumValuesToHelpText = current.AddEnumValuesToHelpText
            };
            return HelpText.DefaultParsingErrorsHandler(parsed, helpParser);
        }, example => new Example(example.HelpText ?? "", example.Sample), true, MaxDisplayWidth);

        // For a version request only the heading is returned, and none of the text fixes run.
        if (res == WindowsParsedResult.VersionRequested)
        {
            return helpText.Heading;
        }

        var helpString = helpText.ToString();
        // Swaps the library's default usage heading for the Windows builder's wording.
        helpString = helpString.Replace(newBuilder.UsageHeadingText(), windowsBuilder.UsageHeadingText());

        return HelpDashesFix(NewLineFix(helpString, windowsBuilder));
    }

    /// <summary>
    /// Puts a line break before each section heading by replacing the literal error, usage and
    /// example headings with a newline plus the builder's heading text; the examples heading also
    /// receives the usage heading text.
    /// </summary>
    private static string NewLineFix(string helpString, SentenceBuilder newBuilder)
    {
        helpString = helpString.Replace("ERRORS(S):",
            System.Environment.NewLine + newBuilder.ErrorsHeadingText());
        helpString = helpString.Replace("USAGE:",
            System.Environment.NewLine + newBuilder.UsageHeadingText());
        helpString = helpString.Replace("EXAMPLES:",
            System.Environment.NewLine + newBuilder.UsageHeadingText());

        helpString = ExamplesIndentFix(helpString, "EXAMPLES:");

        return helpString;
    }

    /// <summary>
    /// Indents examples by taking the text after the marker up to the first blank line and adding
    /// two spaces at the start of every line that follows a line ending in a colon. If either the
    /// marker or the blank line is missing, the string comes back unchanged.
    /// </summary>
    private static string ExamplesIndentFix(string helpString, string exampleStartString)
    {
        var exampleStart = helpString.IndexOf(exampleStartString, System.StringComparison.Ordinal);
        if (exampleStart == -1)
        {
            return helpString;
        }

        var stringStart = exampleStart + exampleStartString.Length;
        var firstTrim = helpString.Substring(stringStart);
        var lastPosition = firstTrim.IndexOf(
            $"{System.Environment.NewLine}{System.Environment.NewLine}",
            System.StringComparison.Ordinal);
        if (lastPosition == -1)
        {
            return helpString;
        }

        var examplesString = helpString.Substring(stringStart, lastPosition);
        var replacedString = examplesString.Replace(":" +
                                                    System.Environment.NewLine,
            ":" + System.Environment.NewLine + "  ");
        helpString = helpString.Remove(stringStart, lastPosition);
        helpString = helpString.Insert(stringStart, replacedString);

        return helpString;
    }

    /// <summary>
    /// When option lines look like two spaces, a letter, a comma and a name, it rewrites them to
    /// the form '-l, --loglevel' and prefixes help and version with double dashes. Otherwise it
    /// only swaps the two spaces after help and version for leading dashes, which keeps the line
    /// length the same.
    /// </summary>
    private static string HelpDashesFix(string helpString)
    {
        // No logic to consider double dash option, so need to hack it in
        var match = Regex.Match(helpString, @"\n {2}([a-z]), ([a-z]*)");

        if (match.Success)
        {
            helpString = Regex.Replace(helpString, @"\n {2}([a-z]), ([a-z]*)", "\n  -$1, --$2");
            helpString = Regex.Replace(helpString, @"\n {2}(help)", "\n  --$1 ");
            helpString = Regex.Replace(helpString, @"\n {2}(version)", "\n  --$1 ");
        }
        else
        {
            helpString = Regex.Replace(helpString, @"\n {2}(help) {2}", "\n  --$1");
            helpString = Regex.Replace(helpString, @"\n {2}(version) {2}", "\n  --$1");
        }

        return helpString;
    }
}
