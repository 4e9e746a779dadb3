namespace Stratus.WindowsClient.Application;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Interfaces;
using Options;
using Options.Parser;
using Resources;
using Shared.Debug;
using Shared.Extensions;
using Updater;
using SystemInformation.DeviceId.Interfaces;
using WindowsShared.CommandLine;

/// <summary>
/// Entry point: parses the verb and runs the application that belongs to it.
/// </summary>
public static class WindowsApplication
{
    /// <summary>
    /// Native libraries shipped beside the executable, checked before a regular application starts.
    /// </summary>
    private static readonly string[] RequiredDlls = { "shim.dll", "shimfido2.dll", "sdp_proxy.dll" };

    public static async Task<int> Main(string[] args)
    {
        // The configurator parses its own sub-verbs (get, set, reset) from the rest of the line.
        if (args.FirstOrDefault() == "configurator")
        {
            return await Configurator.Configurator.RunAsync(args.Skip(1).ToArray()).ConfigureAwait(false);
        }

        return await Parse(args, Console.Out).MapResultAsync(
                options => RunAsync(() => CreateApplication((BaseClientOptions)options),
                    ((BaseClientOptions)options).LogLevel?.ToLogLevel() ?? LogLevel.Info),
                _ => Task.FromResult(ExitCodes.Failure))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Parses the command line against every verb; help and errors go to <paramref name="output"/>.
    /// </summary>
    internal static WindowsParser<object> Parse(string[] args, TextWriter output) =>
        WindowsCommandLineParser.Parse<ProxyOptions, ConfiguratorOptions, HeadlessOptions, PlapOptions,
            PlapBackwardCompatibilityOptions, UpdaterOptions, UtilityOptions>(args, output);

    /// <summary>
    /// The application of a parsed verb; the hidden "--plap" verb derives from PlapOptions.
    /// </summary>
    public static IWindowsApplication CreateApplication(BaseClientOptions options) => options switch
    {
        ProxyOptions proxyOptions => new ProxyApplication(proxyOptions),
        HeadlessOptions => new HeadlessApplication(),
        PlapOptions => new PlapApplication(),
        UpdaterOptions => new UpdaterApplication(),
        UtilityOptions utilityOptions => new UtilityApplication(utilityOptions),
        _ => throw new ArgumentOutOfRangeException(nameof(options), options.GetType().Name, "No application for this verb")
    };

    /// <summary>
    /// Creates the application and runs it through the steps of IWindowsApplication; a failing
    /// requirement or a started update ends the run before StartAsync.
    /// </summary>
    public static async Task<int> RunAsync(Func<IWindowsApplication> createApplication, LogLevel logLevel)
    {
        try
        {
            var application = createApplication();
            application.SetupLog(logLevel);
            if (application.UpgradeRequired())
            {
                await application.MigrateAsync().ConfigureAwait(false);
            }

            var configuration = await application.CreateConfigurationAsync().ConfigureAwait(false);
            var requirements = application.CheckRequirements(configuration);
            if (requirements != ExitCodes.Success)
            {
                Log.Error($"Requirements not met, exit code {requirements}.");
                return requirements;
            }

            if (await application.CheckUpdateAvailableAsync(configuration?.VersionUpdateLogic).ConfigureAwait(false))
            {
                return ExitCodes.AutoUpdateTrigger;
            }

            return await application.StartAsync(configuration).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log.Error($"Application failed: {exception}");
            return ExitCodes.Failure;
        }
    }

    /// <summary>
    /// A regular application needs a device id and the native libraries, each signed.
    /// </summary>
    public static int CheckRegularApplicationRequirements(IDeviceIdRetriever deviceIdRetriever)
    {
        if (string.IsNullOrEmpty(deviceIdRetriever.RetrieveDeviceId()))
        {
            return ExitCodes.DeviceIdMissing;
        }

        foreach (var dll in RequiredDlls)
        {
            var path = Path.Combine(AppContext.BaseDirectory, dll);
            if (!File.Exists(path))
            {
                Log.Error($"Required library '{path}' is missing.");
                return ExitCodes.RequiredDllMissing;
            }

            if (!Verification.VerifyCert(path))
            {
                Log.Error($"Required library '{path}' has no valid signature.");
                return ExitCodes.RequiredDllInvalidSignature;
            }
        }

        return ExitCodes.Success;
    }
}
