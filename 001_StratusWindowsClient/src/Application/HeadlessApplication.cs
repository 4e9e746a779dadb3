/*
 * Builds the service-side client configuration and then runs it as a Windows service.
 * CreateConfigurationAsync wires one keychain into both the secure storage and the settings
 * manager, takes the driver pipe client's timeout from those settings, and picks platform tools
 * and update logic by asking the system information provider whether the machine is in Always-On
 * mode. StartAsync takes the resulting WindowsLogicConfiguration, exposes the logic through a
 * named pipe server and hands a ServiceApp to WindowsService, whose start it awaits before
 * returning 0.
 */
namespace Stratus.WindowsClient.Application;

using System;
using Debug = Shared.Debug;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.DeviceClaims.Implementations;
using SettingsManagement;
using SystemInformation.DeviceId;
using Updater;
using Interfaces;
using SystemInformation;
using SystemInformation.Script;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using static Shared.Client.Logic.Components.AutoUpdate.NullVersionUpdateLogic;
using Shared.Service.Interfaces;
using WindowsUtils.Pipe;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Microsoft.Win32;

public class HeadlessApplication : BaseHeadlessApplication
{
    public override async Task<WindowsLogicConfiguration> CreateConfigurationAsync()
    {
        List<ScriptExtensionHandler> scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension(),
            };
        // The same keychain instance goes to both the secure storage and the settings manager, so
        // both use the one "EvsaTixService:"-prefixed store.
        Keychain keychain = new Keychain("EvsaTixService:");
        ServiceSecureStorage secureStorage = new ServiceSecureStorage(new Shared.Cryptography.CertificateManager("Evsatix"), keychain);

        ServiceSettingsManager settingsManager = new ServiceSettingsManager(secureStorage, keychain);

        // The settings manager must already exist here because the pipe client's connection
        // timeout is read from its timeout settings.
        PipeClientFactory pipeFactory = new PipeClientFactory("evsatixdriver", settingsManager.TimeoutSettings.ConnectionTimeout);
       
        AppConfiguration appConfig = new AppConfiguration(settingsManager, secureStorage)
        {
            ShortcutHandler = new DummyShortcutHandler(),
            SystemInformationProvider = new SystemInformationProvider(new RegistryFirstRetriever()),
            DemandClaimProvider = new OnDemandClaimProvider(),
            DeviceScriptHandler = new DeviceScriptHandler(settingsManager, scriptExtensionHandlers)
        };

        // This query runs after appConfig is built because it goes through the configured
        // SystemInformationProvider, and it alone decides the branch below.
        bool isAlwaysOn = await appConfig.SystemInformationProvider.IsAlwaysOnAsync().ConfigureAwait(false);
        IVersionUpdateLogic updateLogic;
        if (isAlwaysOn)
        {
            Debug.Log.Info("Running in Always-On mode.");
            appConfig.PlatformTools = new AlwaysOnHeadlessPlatformTools();
            updateLogic = new WindowsAlwaysOnVersionUpdateLogic();
        }
        else
        {
            // Outside Always-On mode PlatformTools is left as AppConfiguration sets it, and only
            // the update logic is chosen.
            updateLogic = new WindowsHeadlessVersionUpdateLogic();
        }

        LogicFactory logicFactory = new LogicFactory(appConfig, pipeFactory, updateLogic, Shared.Client.DeviceClaims.ClientType.Service);

        return new WindowsLogicConfiguration
        {
            AppConfiguration = appConfig,
            LogicFactory = logicFactory,
            ConfiguratorManager = settingsManager,
            SecureStorage = secureStorage,
        };
    }

    [SupportedOSPlatform("windows")]
    public override async Task<int> StartAsync(WindowsLogicConfiguration windowsConfig)
    {
        ArgumentNullException.ThrowIfNull(windowsConfig);

        // The list holds only the admin access rule, which is passed to the service pipe server
        // below.
        List<PipeAccessRule> accessRules = new List<PipeAccessRule>
            {
                PipeServerFactory.AdminAccessRule
            };

        ServiceApp systemService = new ServiceApp(windowsConfig.LogicFactory.StatusProvider,
            new PipeServerFactory("evsatix.headless.service", accessRules, "evsatix.headless.service", null, null),
            windowsConfig.ConfiguratorManager,
            windowsConfig.AppConfiguration.PlatformTools,
            windowsConfig.LogicFactory,
            null);
        // Completes only when the Windows service host's start task completes, and 0 then becomes
        // the process result.
        await Service.WindowsService.StartAsync(systemService, "Evsatix SDP Client Service");

        return 0;
    }
}
