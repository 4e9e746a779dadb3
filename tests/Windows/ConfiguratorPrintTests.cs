/*
 * Checks how status and configuration response contracts become console sections, with
 * ContractPrinter's output captured as text. The class joins the Console collection because it
 * redirects Console.Out, and other tests must not write there meanwhile.
 */
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient.Configurator.Print;
using Tests.Support;
using Xunit;

namespace Tests.Windows;

[Collection("Console")]
public class ConfiguratorPrintTests
{
    /// <summary>
    /// The action finishes synchronously, so GetResult returns at once; ConfiguratorTests also
    /// prints through this helper.
    /// </summary>
    internal static string Print(ConsoleOutput output) =>
        ConsoleCapture.RunAsync(() => { ContractPrinter.Print(output); return Task.CompletedTask; }).GetAwaiter().GetResult();

    [Fact]
    public void StatusWithErrorsPrintsAnErrorsSection()
    {
        var output = StatusContractPrint.GetOutput(new StatusResponseContract
        {
            Status = "Idle",
            Errors = new List<string> { "Controller unreachable" }
        });

        var lines = Print(output).Split(Environment.NewLine);
        Assert.Equal(new[] { "", "[  STATUS  ]", "Idle", "", "[  ERRORS  ]", "- Controller unreachable", "" }, lines);
    }

    [Fact]
    public void ConfigurationResultsSplitIntoSuccessAndFailure()
    {
        var output = ConfigurationContractPrint.GetOutput(new ConfigurationResponseContract
        {
            Results = new List<ParseResultContract>
            {
                new() { Success = true, Response = "Log level set" },
                new() { Success = null, Response = "Profile link invalid" }
            }
        });

        Assert.Equal(new[] { "Success", "Failure" }, output.Sections!.Select(section => section.Name));
        // A Success of null is counted with the failures, so the second section holds only that
        // response.
        Assert.Equal(new[] { "Profile link invalid" }, output.Sections![1].Items);
    }
}
