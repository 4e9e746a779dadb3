/*
 * Builds the client's long-lived object graph once and hands out BusinessLogic instances over it.
 * Three static entry points and a public constructor differ only in how the VPN driver is created,
 * which update logic is used, and the client type; all of them lead into one private constructor.
 * That constructor wires setup, a controller API for profile creation, the status provider, the
 * session logic factory and the session collection logic around one shared SessionCollection.
 * Because of circular references, StatusProvider is assigned into the external authentication
 * handler and given its SessionCollectionLogic only after it is constructed.
 */
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.DeviceClaims;
using Shared.Service.Interfaces;
using Shared.Telemetry;
using Shared.Telemetry.Uplink;
using HttpClient = System.Net.Http.HttpClient;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Factory
{
    public class LogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private readonly SetupLogic _setupLogic;
        private readonly SessionCollectionLogic _sessionCollectionLogic;

        public readonly EmpowerLiveAppFactory EmpowerLiveAppFactory;
        public readonly StatusProvider StatusProvider;
        public readonly OverrideSrcIpProvider OverrideSrcIpProvider;
        /// <summary>
        /// This is read through the app configuration on every access and is not cached.
        /// </summary>
        public Os OsInformation => _appConfig.SystemInformationProvider.OsInformation;

        public TelemetryBootstrapper TelemetryBootstrapper { get; }

        /// <summary>
        /// Lite client: the profile and session telemetry arguments are discarded, and the async
        /// driver delegate is called as given.
        /// </summary>
        public static LogicFactory Proxy(AppConfiguration appConfig, Func<Task<IVpnDriver>> createVpnDriverAsync, IVersionUpdateLogic versionUpdateLogic)
        {
            return new LogicFactory(appConfig, (_, _) => createVpnDriverAsync(), versionUpdateLogic, ClientType.Lite);
        }


        /// <summary>
        /// Full client without version updates; the synchronous delegate is wrapped with
        /// Task.FromResult each time a driver is requested.
        /// </summary>
        public static LogicFactory Mobile(AppConfiguration appConfig, Func<IVpnDriver> createVpnDriver)
        {
            return new LogicFactory(appConfig, (_, _) => Task.FromResult(createVpnDriver()), new NullVersionUpdateLogic(), ClientType.Full);
        }

        /// <summary>
        /// Web client: every request builds a new VpnDriver over the given text communication
        /// factory, and the session telemetry argument is ignored.
        /// </summary>
        public static LogicFactory Web(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory)
        {
            return new LogicFactory(appConfig, (_, sessionTelemetry) => Task.FromResult((IVpnDriver)new VpnDriver(textCommunicationFactory, appConfig.PlatformTools)), new NullVersionUpdateLogic(), ClientType.Web);
        }

        /// <summary>
        /// Creates the driver the same way as Web, but the caller chooses the update logic and the
        /// client type.
        /// </summary>
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory, IVersionUpdateLogic updateLogic, ClientType clientType)
            : this(appConfig, (_, sessionTelemetry) => Task.FromResult((IVpnDriver)new VpnDriver(textCommunicationFactory, appConfig.PlatformTools)), updateLogic, clientType)
        { }

        private LogicFactory(AppConfiguration appConfig, Func<Profile, SessionTelemetryScope, Task<IVpnDriver>> createVpnDriverAsync, IVersionUpdateLogic versionUpdateLogic, ClientType clientType)
        {
            _appConfig = appConfig;

            // One partitioned sink feeds both the telemetry bootstrapper and the session logic
            // factory built below.
            var partitionedSink = new PartitionedTelemetryDataSink();
            TelemetryBootstrapper = new TelemetryBootstrapper(partitionedSink);

            var settingsManager = _appConfig.SettingsManager;
            var secureStorage = _appConfig.SecureStorage;
            var systemInformationProvider = _appConfig.SystemInformationProvider;
            // Spooled telemetry is kept in a telemetry-spool folder under the app data directory.
            var telemetrySpool = new TelemetrySpool(Path.Combine(systemInformationProvider.AppDataDirectory, "telemetry-spool"));
            // This single collection is shared by Setup, StatusProvider and
            // SessionCollectionLogic, so all three work on the same sessions.
            var sessionCollection = new SessionCollection();
            var setup = new Setup(settingsManager, secureStorage, sessionCollection);

            // This is a delegate, not an instance: each call asks the app configuration for a new
            // DeviceClaimsHandler. It is called once here for profile creation, and again whenever
            // the session logic factory invokes it.
            var createDeviceClaimsHandler = new Func<DeviceClaimsHandler>(() => _appConfig.CreateDeviceClaimsHandler(setup, _appConfig, clientType));

            OverrideSrcIpProvider = new OverrideSrcIpProvider();

            // Create a setup logic instance to prepare profile during authentication and sign in
            var tokenProviderForProfileCreation = new TokenProvider();
            // The token provider created just above is shared by this certificate provider, by the
            // controller API, and by every ControllerLoginApi that the setup logic creates.
            var certificateProviderForProfileCreation = new CertificateProvider(secureStorage, tokenProviderForProfileCreation);
            var controllerApiForProfileCreation = new ControllerApi(appConfig.SecureStorage, appConfig.SystemInformationProvider, certificateProviderForProfileCreation, tokenProviderForProfileCreation, setup, createDeviceClaimsHandler(), OverrideSrcIpProvider, settingsManager.TimeoutSettings.ConnectionTimeout);
            // One log package handler is shared by the status provider and the session logic
            // factory.
            var logPackageHandler = new LogPackageHandler(settingsManager, systemInformationProvider);
            // Controller login is short lived, disconnect after each call
            _setupLogic = new SetupLogic(setup, settingsManager, () => new ControllerLoginApi(controllerApiForProfileCreation, certificateProviderForProfileCreation, secureStorage, tokenProviderForProfileCreation, appConfig.SettingsManager.ProtectionProfileMode));

            // AutoStart, AutoSaml and PinCaching are read from the settings manager once, when the
            // factory is built.
            StatusProvider = new StatusProvider(_setupLogic, logPackageHandler, settingsManager, secureStorage, systemInformationProvider, versionUpdateLogic, new AppSettings(setup) { AutoStart = settingsManager.AutoStart, AutoSaml = settingsManager.AutoSaml, PinCaching = settingsManager.PinCaching, ClientType = clientType }, sessionCollection);
            // The external authentication handler needs the status provider, but the handler
            // already exists before the provider does, so the link is set here after construction.
            appConfig.ExternalAuthenticationHandler.StatusProvider = StatusProvider;

            // Everything that sessions need later goes into this factory, including the VPN driver
            // delegate, the claims handler delegate, the telemetry sink and spool, and a new
            // HttpClient.
            var loginLogicFactory = new SessionLogicFactory(_appConfig, StatusProvider, setup, createVpnDriverAsync, appConfig.ExternalAuthenticationHandler, versionUpdateLogic, createDeviceClaimsHandler, clientType, logPackageHandler, OverrideSrcIpProvider, partitionedSink, telemetrySpool, new HttpClient());

            // Idle tracking runs only for Lite and Full clients; Web gets NullClientIdleLogic.
            IClientIdleLogic clientIdleLogic = clientType is ClientType.Lite or ClientType.Full ? new ClientIdleLogic(appConfig.SystemInformationProvider) : new NullClientIdleLogic();
            _sessionCollectionLogic = new SessionCollectionLogic(loginLogicFactory, sessionCollection, clientIdleLogic);
            // SessionCollectionLogic depends on the session logic factory, which in turn depends
            // on StatusProvider. StatusProvider therefore cannot receive it in its constructor and
            // is given it here instead.
            StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;

            // The web flag is true only for ClientType.Web.
            EmpowerLiveAppFactory = new EmpowerLiveAppFactory(StatusProvider, clientType == ClientType.Web);
        }


        /// <summary>
        /// Each call builds a new BusinessLogic over the same setup logic, status provider and
        /// session collection logic, using the configured logic timeout. waitForReady is passed
        /// through unchanged.
        /// </summary>
        public BusinessLogic CreateBusinessLogic(bool waitForReady = true)
        {
            return BusinessLogic.Create(_setupLogic, StatusProvider, _sessionCollectionLogic, _appConfig.SettingsManager.TimeoutSettings.LogicTimeout, waitForReady);
        }
    }
}
