/*
 * Runs the per-user proxy client in the foreground process. Calls must follow an order: SetupLog
 * creates the SettingsManager that CreateConfigurationAsync requires, and CheckRequirements uses
 * the DeviceIdRetriever that only this configuration sets. MigrateAsync carries user settings
 * forward when UpgradeRequired reports it. StartAsync takes a process-wide named mutex so that one
 * instance runs, logs the client version, and then RunLogic serves a UI pipe until the app exits.
 * CheckUpdateAvailableAsync starts a pending update and reports whether starting it succeeded.
 */
namespace Stratus.WindowsClient.Application;

using System;
using Debug = Shared.Debug;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using Interfaces;
using Shared.Service.Interfaces;
using External;
using SystemInformation.DeviceId;
using Shared.Debug.Interfaces;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Utility;
using Shared.Proxy;
using Shared.Client.App.Interfaces;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Components.AutoUpdate;
using Stratus.WindowsClient.Proxy;
using Options;
using SettingsManagement;
using SystemInformation;
using SystemInformation.Script;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Shared.Client.Logic.Components.Ui.Types;
using Stratus.WindowsClient.Migration;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.FIDO2;
using WindowsUtils.Pipe;

public class ProxyApplication : IWindowsApplication
{
    public ProxyOptions Options { get; }

    /// <summary>
    /// Assigned only by SetupLog, and CreateConfigurationAsync throws if it is still null.
    /// </summary>
    private SettingsManager _settingsManager;

    public ProxyApplication(ProxyOptions proxyOptions) => Options = proxyOptions;

    /// <summary>
    /// Returns false without calling StartUpdatingAsync when no update is pending; otherwise the
    /// error message from the attempt is discarded and only the success flag is returned.
    /// </summary>
    public async Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic updateLogic)
    {
        if (!updateLogic.HasPendingVersionUpdate())
        {
            return false;
        }

        (bool succeeded, ErrorMessage _) = await updateLogic.StartUpdatingAsync().ConfigureAwait(false);
        return succeeded;
    }

    public Task<WindowsLogicConfiguration> CreateConfigurationAsync()
    {
        // The "Evsatix:" keychain prefix keeps these per-user entries apart from the service-side
        // "EvsaTixService:" entries.
        SecureStorage secureStorage = new SecureStorage(new CertificateManager("Evsatix"), new Keychain("Evsatix:"), null);
        RegistryFirstRetriever registryFirstRetriever = new RegistryFirstRetriever();
        IVersionUpdateLogic updateLogic = new NullVersionUpdateLogic();
        List<ScriptExtensionHandler> scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension(),
            };

        if (_settingsManager == null)
        {
            Debug.Log.Error("Settings manager is null. Apparently attempting to create configuration without first setting up logging.");
            throw new InvalidOperationException("Settings manager is null. Apparently attempting to create configuration without first setting up logging.");
        }

        AppConfiguration appConfig = new AppConfiguration(_settingsManager, secureStorage)
        {
            ShortcutHandler = new AlwaysAcceptShortcutHandler(),
            SystemInformationProvider = new SystemInformationProvider(registryFirstRetriever),
            DemandClaimProvider = new OnDemandClaimProvider(),
            DeviceScriptHandler = new DeviceScriptHandler(_settingsManager, scriptExtensionHandlers),
            PlatformTools = new UserPlatformTools(),
            Fido2Handler = new Fido2Handler(new Fido2OverUsbCommunication()),
            ExternalAuthenticationHandler = new WindowsExternalAuthenticationHandler(false)
        };

        // The VPN driver is passed as a delegate rather than created here, so when it runs is left
        // to LogicFactory.Proxy.
        var logicFactory = LogicFactory.Proxy(appConfig, async () => await ProxyVpnDriver.CreateAsync(new WindowsProxyAutoConfig()).ConfigureAwait(false), updateLogic);
        // Unlike the headless configurations, this one fills DeviceIdRetriever and
        // VersionUpdateLogic and leaves ConfiguratorManager unset.
        return Task.FromResult(new WindowsLogicConfiguration
        {
            DeviceIdRetriever = registryFirstRetriever,
            VersionUpdateLogic = updateLogic,
            AppConfiguration = appConfig,
            LogicFactory = logicFactory,
            SecureStorage = secureStorage,
        });
    }

    public bool UpgradeRequired()
    {
        return Torlavio.Stratus.WindowsClient.Properties.Application.Default.UpgradeRequired;
    }

    public async Task MigrateAsync()
    {
        // Migration runs before the settings upgrade, and the catch below relies on it having run.
        await MigrationShared.RunMigrationAsync(MigrateType.Application).ConfigureAwait(false);

        try
        {
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.Upgrade();
        }
        catch (ConfigurationErrorsException ce)
        {
            // The upgrade will not be able to cover migrations after a framework upgrade, in those cases we just remove the config files.
            // It is ok to do as we already migrate all the old files when migrating from the old file path.
            Debug.Log.Warn($"Failed to upgrade user configuration because: {ce.Message}. Skipping upgrade.");
            Filesystem.RemoveFileIfExists(ce.Filename);
        }

        // Cleared and saved both after a successful upgrade and after the handled configuration
        // error, so the next start reports no upgrade needed; any other exception skips this.
        Torlavio.Stratus.WindowsClient.Properties.Application.Default.UpgradeRequired = false;
        Torlavio.Stratus.WindowsClient.Properties.Application.Default.Save();
    }

    public void SetupLog(LogLevel parsedLogLevel)
    {
        _settingsManager = new SettingsManager();
        // Keeps whichever of the stored and parsed levels compares lower; for example, if the
        // stored level is below the parsed one, the stored level wins.
        Log.Level = _settingsManager.LogLevel < parsedLogLevel ? _settingsManager.LogLevel : parsedLogLevel;

        // A level found in the registry overrides both values above.
        if (Application.Utility.LogUtil.ReadLogLevelRegistry(out LogLevel registryLevel))
        {
            Log.Level = registryLevel;
        }

        // Either target stays null when its option is off, and both slots are passed to the
        // composite logger as they are.
        FileLog fileLog = null;
        ConsoleLog consoleLog = null;

        if (!Options.NoLogToFile)
        {
            fileLog = new FileLog(Resources.ProgramPaths.GetLogsPath(), "lite");
        }

        if (Options.LogToConsole)
        {
            consoleLog = new ConsoleLog(true);
        }

        Log.Logger = new CompositeLogger(new ILogTarget[] {
            fileLog,
            consoleLog
        });
    }

    public int CheckRequirements(WindowsLogicConfiguration configuration)
    {
        return WindowsApplication.CheckRegularApplicationRequirements(configuration.DeviceIdRetriever);
    }

    public async Task<int> StartAsync(WindowsLogicConfiguration windowsConfig)
    {
        ArgumentNullException.ThrowIfNull(windowsConfig);

        // Because initiallyOwned is true, createdNew is false when the named mutex "Evsatix"
        // already exists, and that is how a second instance is detected.
        using (Mutex mutex = new Mutex(true, "Evsatix", out bool createdNew))
        {
            if (!createdNew)
            {
                Debug.Log.Info("Another instance is already running. Quitting.");
                // The exception carries no message, so the reason appears only in the log line
                // above.
                throw new ApplicationException();
            }

            // The version stays null when no AppConfiguration is set, and the interpolated log
            // line then shows an empty value.
            string clientVersion = windowsConfig.AppConfiguration == null
                ? null
                : await windowsConfig.AppConfiguration.SystemInformationProvider.GetClientVersionAsync()
                                                      .ConfigureAwait(false);

            string versionString = $"ApplicationVersion: {clientVersion}";
            Debug.Log.Debug(versionString);

            if (Log.IsDebugEnabled)
            {
                try
                {
                    // Looks up the roaming per-user config path only to log it, and a
                    // ConfigurationException just skips the log line.
                    string userConfigFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming).FilePath;
                    Debug.Log.Debug($"ConfigurationFile '{userConfigFile}'");
                }
                catch (ConfigurationException)
                {
                    // ignored
                }
            }

            // The mutex stays owned while RunLogic is awaited, and the using block disposes it
            // afterwards.
            await RunLogic(Options.UiPipeArgs, windowsConfig, Options.Websocket);
        }

        return 0;
    }

    static async Task RunLogic(string pipeArgs, WindowsLogicConfiguration config, bool useWebsocket)
    {
        string pipeName = GetUiPipeName(pipeArgs);

        // useWebsocket is handed to WithDebugWebsocketOverride, whose returned factory is the one
        // the app actually listens through.
        IServiceListenerFactory serviceListenerFactory = new PipeServiceListenerFactory(pipeName, true, config.LogicFactory.EmpowerLiveAppFactory).WithDebugWebsocketOverride(useWebsocket, true, config.LogicFactory.EmpowerLiveAppFactory);
        Shared.Client.App.App.RegisterAppExceptionHandler();
        // await using disposes the app asynchronously once RunUntilExit completes or throws.
        await using Shared.Client.App.App app = new(config.LogicFactory, serviceListenerFactory);
        await app.RunUntilExit().ConfigureAwait(false);
    }

    static string GetUiPipeName(string pipeArgs)
    {
        // If no number was passed via parameter, assume it is not running under Empower. Messages should be sent to all running user clients
        if (string.IsNullOrEmpty(pipeArgs))
        {
            // For example, an empty argument gives "evsatix.ui.global", and "3" gives
            // "evsatix.ui.3".
            return string.Format("evsatix.ui.{0}", "global");
        }

        // Any non-empty argument is used verbatim as the suffix, with no check on its content.
        string pipeSuffix = pipeArgs;
        return string.Format("evsatix.ui.{0}", pipeSuffix);
    }
}
