/*
 * Checks the Windows client entry point: parsing verbs into options, mapping each options type to
 * its application class, printing help and failing on bad input, and ending a run when a
 * requirement check fails. Parse sends help text to a throwaway StringWriter. The test that goes
 * through Main captures console output instead. The Console collection keeps these tests from
 * running alongside other tests in that collection.
 */
using CommandLine;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using Shared.Extensions;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Resources;
using Tests.Support;
using WindowsShared.CommandLine;
using Xunit;

namespace Tests.Entry;

/// <summary>
/// Tests in one xUnit collection run one after another, so captured console output is not mixed
/// with that of other Console tests.
/// </summary>
[Collection("Console")]
public class WindowsApplicationTests
{
    /// <summary>
    /// Each call gets its own StringWriter for help output, so parse failures here print nothing to
    /// the real console.
    /// </summary>
    private static WindowsParser<object> Parse(params string[] args) => WindowsApplication.Parse(args, new StringWriter());

    [Fact]
    public void VerbsReachTheirApplicationsWithTheirOptions()
    {
        // The client verb yields ProxyApplication; as the asserts below show, -c sets LogToConsole
        // and -u sets UiPipeArgs.
        var client = Parse("client", "-c", "-u", "session1");
        Assert.Equal(WindowsParsedResult.Success, client.Result);
        // The casts throw, and so fail the test, if InnerParsed is not a successful parse holding
        // BaseClientOptions.
        var proxy = Assert.IsType<ProxyApplication>(WindowsApplication.CreateApplication((BaseClientOptions)((Parsed<object>)client.InnerParsed).Value));
        Assert.True(proxy.Options.LogToConsole);
        Assert.Equal("session1", proxy.Options.UiPipeArgs);

        // There is no Result check here, because a failed parse already makes the Parsed cast
        // throw.
        var utility = (BaseClientOptions)((Parsed<object>)Parse("utility", "-r", "rdp://host", "-l", "debug").InnerParsed).Value;
        Assert.Equal("rdp://host", Assert.IsType<UtilityApplication>(WindowsApplication.CreateApplication(utility)).Options.Rdp);
        // The -l value is kept in parsed form and turned into a level by ToLogLevel, so "debug"
        // gives LogLevel.Debug.
        Assert.Equal(LogLevel.Debug, utility.LogLevel.ToLogLevel());

        // Options built directly, without parsing, still select their application by their type
        // alone.
        Assert.IsType<HeadlessApplication>(WindowsApplication.CreateApplication(new HeadlessOptions()));
        Assert.IsType<UpdaterApplication>(WindowsApplication.CreateApplication(new UpdaterOptions()));
        // The hidden "--plap" verb is the plap verb under its old name.
        Assert.IsAssignableFrom<PlapOptions>(((Parsed<object>)Parse("--plap").InnerParsed).Value);
    }

    [Fact]
    public async Task NoVerbOrUnknownOptionPrintsHelpAndFails()
    {
        var help = await ConsoleCapture.RunAsync(async () =>
        {
            // Both Main calls run inside the capture, so the help text from each one lands in the
            // returned string.
            Assert.Equal(ExitCodes.Failure, await WindowsApplication.Main(Array.Empty<string>()));
            Assert.Equal(ExitCodes.Failure, await WindowsApplication.Main(new[] { "headless", "--nosuchoption" }));
        });
        Assert.Contains("headless", help);
        Assert.Contains("nosuchoption", help);
        // The help text puts a blank line before the error heading, which is spelled exactly as
        // asserted.
        Assert.Contains(Environment.NewLine + Environment.NewLine + "ERRORS(S):", help);
        // The hidden verb parses, as the first test shows, yet it never appears in the help text.
        Assert.DoesNotContain("--plap", help);
    }

    [Fact]
    public async Task FailingRequirementEndsBeforeStart()
    {
        var application = new RequirementFailingApplication();
        // The requirement code returned by CheckRequirements becomes the exit code of RunAsync.
        Assert.Equal(ExitCodes.DeviceIdMissing, await WindowsApplication.RunAsync(() => application, LogLevel.Info));
        // CheckRequirements adds no entry, so the list ends at the step before it.
        // CheckUpdateAvailableAsync and StartAsync are missing, which shows that nothing runs
        // after a failing requirement code.
        Assert.Equal(new[] { "SetupLog", "UpgradeRequired", "MigrateAsync", "CreateConfigurationAsync" }, application.Calls);
    }

    /// <summary>
    /// Records each lifecycle call by name. UpgradeRequired returns true, so the migration step is
    /// reached, and CreateConfigurationAsync hands back null, so the requirement check receives a
    /// null configuration.
    /// </summary>
    private class RequirementFailingApplication : IWindowsApplication
    {
        public List<string> Calls { get; } = new();
        public void SetupLog(LogLevel parsedLogLevel) => Calls.Add("SetupLog");
        public bool UpgradeRequired() { Calls.Add("UpgradeRequired"); return true; }
        public Task MigrateAsync() { Calls.Add("MigrateAsync"); return Task.CompletedTask; }
        public Task<WindowsLogicConfiguration> CreateConfigurationAsync() { Calls.Add("CreateConfigurationAsync"); return Task.FromResult<WindowsLogicConfiguration>(null); }
        public Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic updateLogic) { Calls.Add("CheckUpdateAvailableAsync"); return Task.FromResult(false); }
        public Task<int> StartAsync(WindowsLogicConfiguration windowsConfig) { Calls.Add("StartAsync"); return Task.FromResult(0); }
        public int CheckRequirements(WindowsLogicConfiguration configuration) => ExitCodes.DeviceIdMissing;
    }
}
