/*
 * Runs a ServiceApp on a test named pipe, talks to it through the configurator's ServiceContext,
 * then checks that each command-line verb reaches its own handler. The pipe name carries a fresh
 * Guid so that repeated runs don't meet an existing pipe. The class is in the Console collection
 * because printed output is captured from Console.Out while the service may also log there.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient.Configurator;
using Stratus.WindowsClient.Configurator.Options;
using Stratus.WindowsClient.Configurator.Print;
using Stratus.WindowsClient.Options.Parser;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Tests.App;
using Tests.Support;
using Xunit;

namespace Tests.Windows;

[Collection("Console")]
public class ConfiguratorTests
{
    [Fact]
    public async Task ConfiguratorClientGetsStatusThenSendsConfigToTheServicePipe()
    {
        var pipeName = "evsatix.headless.service." + Guid.NewGuid();
        var settings = new MemorySettings();
        var logic = AppTests.CreateLogic(settings, ClientType.Service);
        await using var app = new ServiceApp(logic.StatusProvider, new TestPipeServerFactory(pipeName), settings, new NullPlatformTools(), logic);
        await app.StartServiceAsync();
        var service = new ServiceContext(new PipeClientFactory(pipeName, 5));

        var status = await service.GetStatusAsync();
        // A profile link that is not a link is expected to be rejected, which is why the Failure
        // section is looked for and the settings stay without a controller URL.
        var config = await service.SendConfigurationAsync(new ConfigurationContract { ProfileLink = "not a link" });

        // The service logs to the console too, so the printed lines are looked for among its lines.
        Assert.Contains("Idle", ConfiguratorPrintTests.Print(StatusContractPrint.GetOutput(status)).Split(Environment.NewLine));
        Assert.Contains("[  FAILURE  ]", ConfiguratorPrintTests.Print(ConfigurationContractPrint.GetOutput(config)).Split(Environment.NewLine));
        Assert.Null(settings.ControllerUrl);
    }

    [Theory]
    [InlineData("get", "-s")]
    [InlineData("set", "-l")]
    [InlineData("reset", "-c")]
    public async Task EachVerbRunsItsOwnFunction(string verb, string option)
    {
        // Only set -l takes a value, so "debug" follows it; the other verbs carry just their flag.
        var args = option == "-l" ? new[] { verb, option, "debug" } : new[] { verb, option };
        var parsed = WindowsCommandLineParser.Parse<GetOptions, SetOptions, ResetOptions>(args, TextWriter.Null);

        // MapResultAsync gets one function per verb, in the order of Parse's type arguments, plus
        // a fourth returning "none". Each returns its verb's name, so the assert can tell which
        // one ran.
        var ran = await parsed.MapResultAsync(
            _ => Task.FromResult("get"), _ => Task.FromResult("set"), _ => Task.FromResult("reset"), _ => Task.FromResult("none"));

        Assert.Equal(verb, ran);
    }
}
