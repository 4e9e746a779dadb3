/*
 * Builds a configuration for the Plap client type and runs it as a Windows service that also
 * handles user logins. The constructor reads the client executable path from the registry and
 * CreateConfigurationAsync reads the UI executable path. StartAsync therefore depends on
 * CreateConfigurationAsync having run first, which it checks through _settingsManager. One
 * PlapImpersonator instance is shared by the system information provider, the device claims
 * handler and the UI pipe listener factory. StartAsync hands the same login context handler to
 * both the service and its PlapWindowsService wrapper.
 */
namespace Stratus.WindowsClient.Application;

using System;
using Debug = Shared.Debug;
using System.Collections.Generic;
using System.IO.Pipes;
using Interfaces;
using Plap;
using SettingsManagement;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Factory;
using WindowsUtils.Registry;
using WindowsUtils.Pipe;
using Resources;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.Plap.Configuration;
using Stratus.WindowsClient.SystemInformation.Script;
using Shared.Client.Logic.Components.AutoUpdate;
using Microsoft.Win32;
using Shared.Client.Logic.Components;
using Shared.Client.Logic.Components.Ui;
using Plap.Login;
using Plap.Factory;
using Shared.Client.Service;
using Shared.Service.Interfaces;
using Shared.Client.App.Configuration;

public class PlapApplication : BaseHeadlessApplication
{
    /// <summary>
    /// Set in CreateConfigurationAsync, not in the constructor, and read by StartAsync when
    /// building the user login context factory.
    /// </summary>
    private string _uiPath;
    private readonly string _clientPath;
    private readonly PlapImpersonator _plapImpersonator = new();
    /// <summary>
    /// Stays null until CreateConfigurationAsync runs, and StartAsync throws
    /// InvalidOperationException in that case.
    /// </summary>
    private ServiceSettingsManager _settingsManager;

    public PlapApplication()
    {
        _clientPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationServiceExecutable,
            RegistryView.Default);
    }

    /// <summary>
    /// Not declared async, so the missing-path exception below is thrown straight to the caller
    /// instead of being wrapped in the returned task.
    /// </summary>
    public override Task<WindowsLogicConfiguration> CreateConfigurationAsync()
    {
        _uiPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationUiExecutable, RegistryView.Default);
        if (string.IsNullOrEmpty(_uiPath))
        {
            // Blocks the calling thread for five seconds before throwing.
            Thread.Sleep(5 * 1000);
            throw new ApplicationException("Could not locate UI install path");
        }

        List<ScriptExtensionHandler> scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension(),
            };
        Keychain keychain = new Keychain("EvsaTixService:");
        PlapSecureStorage secureStorage = new PlapSecureStorage(new Shared.Cryptography.CertificateManager("Evsatix"), keychain);

        _settingsManager = new ServiceSettingsManager(secureStorage, keychain);

        PipeClientFactory pipeFactory = new PipeClientFactory("evsatixdriver", _settingsManager.TimeoutSettings.ConnectionTimeout);
       
        AppConfiguration appConfig = new AppConfiguration(_settingsManager, secureStorage)
        {
            ShortcutHandler = new PlapShortcutLauncher(_clientPath),
            SystemInformationProvider = new SystemInformationProvider(new RegistryFirstRetriever(), _plapImpersonator),
            DemandClaimProvider = new OnDemandClaimProvider(),
            DeviceScriptHandler = new DeviceScriptHandler(_settingsManager, scriptExtensionHandlers),
            CreateDeviceClaimsHandler = (setup, config, _) => new PlapDeviceClaimsHandler(setup, config, _plapImpersonator)
        };

        // Plap uses NullVersionUpdateLogic instead of the Always-On or headless update logic
        // chosen by HeadlessApplication.
        NullVersionUpdateLogic versionUpdateLogic = new NullVersionUpdateLogic();

        var logicFactory = new LogicFactory(appConfig, pipeFactory, versionUpdateLogic, Shared.Client.DeviceClaims.ClientType.Plap);
        return Task.FromResult(new WindowsLogicConfiguration
        {
            AppConfiguration = appConfig,
            LogicFactory = logicFactory,
            ConfiguratorManager = _settingsManager,
            SecureStorage = secureStorage,
        });
    }

    public override async Task<int> StartAsync(WindowsLogicConfiguration windowsConfig)
    {
        ArgumentNullException.ThrowIfNull(windowsConfig);

        LogicFactory logicFactory = windowsConfig.LogicFactory;
        StatusProvider statusProvider = logicFactory.StatusProvider;
        
        // "evsatix.plap.ui.{0}" is a format pattern and is handed to the factory unfilled,
        // together with the false flag.
        PlapPipeServiceListenerFactory uiPipeFactory = new PlapPipeServiceListenerFactory(false,
            logicFactory.EmpowerLiveAppFactory,
            _plapImpersonator,
            "evsatix.plap.ui.{0}");
        UserLoginContextFactory userContextFactory = new UserLoginContextFactory(uiPipeFactory, _uiPath, _clientPath);

        // This check runs after uiPipeFactory and userContextFactory are built, so those already
        // exist, possibly with a null _uiPath, when it throws.
        if(_settingsManager == null)
        {
            Debug.Log.Error("Settings manager is null. Apparently attempting to start Plap Application without creating configuration.");
            throw new InvalidOperationException("Settings manager is null. Apparently attempting to start Plap Application without creating configuration.");
        }

        UserLoginContextHandler loginContextHandler = new UserLoginContextHandler(statusProvider, userContextFactory, _settingsManager);

        List<PipeAccessRule> accessRules = new List<PipeAccessRule>
            {
                PipeServerFactory.AdminAccessRule
            };

        var systemService = new PlapService(statusProvider, windowsConfig.ConfiguratorManager,
            new PipeServerFactory("evsatix.plap.service", accessRules, "evsatix.plap.service", null, null), logicFactory, loginContextHandler);
        // The same loginContextHandler goes to PlapService and to PlapWindowsService, and unlike
        // HeadlessApplication no service name is passed here.
        await Service.WindowsService.StartAsync(new PlapWindowsService(systemService, loginContextHandler));

        return 0;
    }
}
