/*
 * Builds a SessionLogic for one profile by wiring a fresh set of per-session objects on each
 * CreateAsync call. Long-lived services are taken in the constructor and shared by all sessions
 * this factory creates: configuration, status, setup, the telemetry sink and spool, the HTTP
 * client and the provider handler factory. The token provider, certificate provider, controller
 * APIs, login and connected-state factories and the telemetry scope are new for each session. The
 * VPN driver comes from an injected asynchronous factory that receives the profile and the session
 * telemetry scope.
 */
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Telemetry;
using Shared.Telemetry.Uplink;
using System.Net.Http;

namespace Shared.Client.Logic.Factory;

public class SessionLogicFactory
{
    private readonly AppConfiguration _appConfig;
    private readonly StatusProvider _statusProvider;
    private readonly Components.Setup.Setup _setup;
    /// <summary>
    /// Invoked once per CreateAsync and awaited before ConnectedLogicFactory is built, because that
    /// factory takes the driver.
    /// </summary>
    private readonly Func<Profile, SessionTelemetryScope, Task<IVpnDriver>> _createVpnDriver;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    /// <summary>
    /// Invoked once per session, so each session gets its own DeviceClaimsHandler.
    /// </summary>
    private readonly Func<Shared.Client.DeviceClaims.DeviceClaimsHandler> _deviceClaimsHandlerFactory;
    private readonly Shared.Client.DeviceClaims.ClientType _clientType;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly PartitionedTelemetryDataSink _telemetryDataSink;
    private readonly TelemetrySpool _telemetrySpool;
    private readonly HttpClient _telemetryHttpClient;
    private readonly ProviderHandlerFactory _providerHandlerFactory;

    /// <summary>
    /// externalAuthenticationHandler is not stored. It only goes into the ProviderHandlerFactory
    /// built here, which every session from this factory shares.
    /// </summary>
    public SessionLogicFactory(AppConfiguration appConfig, StatusProvider statusProvider, Components.Setup.Setup setup, Func<Profile, SessionTelemetryScope, Task<IVpnDriver>> createVpnDriver, ExternalAuthenticationHandler externalAuthenticationHandler, IVersionUpdateLogic versionUpdateLogic, Func<DeviceClaimsHandler> deviceClaimsHandlerFactory, Shared.Client.DeviceClaims.ClientType clientType, LogPackageHandler logPackageHandler, OverrideSrcIpProvider overrideSrcIpProvider, PartitionedTelemetryDataSink telemetryDataSink, TelemetrySpool telemetrySpool, HttpClient telemetryHttpClient)
    {
        _appConfig = appConfig;
        _statusProvider = statusProvider;
        _setup = setup;
        _createVpnDriver = createVpnDriver;
        _versionUpdateLogic = versionUpdateLogic;
        _deviceClaimsHandlerFactory = deviceClaimsHandlerFactory;
        _clientType = clientType;
        _logPackageHandler = logPackageHandler;
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _telemetryDataSink = telemetryDataSink;
        _telemetrySpool = telemetrySpool;
        _telemetryHttpClient = telemetryHttpClient;
        _providerHandlerFactory = new ProviderHandlerFactory(_appConfig.SecureStorage, externalAuthenticationHandler, _statusProvider.AppSettings, _appConfig.SettingsManager);
    }

    /// <summary>
    /// Re-read from the settings manager on each access rather than captured at construction, so
    /// later sessions use the settings current at their creation.
    /// </summary>
    private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;

    private ISettingsManager SettingsManager => _appConfig.SettingsManager;

    private ISecureStorage SecureStorage => _appConfig.SecureStorage;

    public async Task<SessionLogic> CreateAsync(Profile profile)
    {
        // One TokenProvider is shared by the collector target lookup, certificate provider,
        // controller APIs, connected-state factory and SessionLogic, so they all work on the same
        // instance.
        var tokenProvider = new TokenProvider();
        // Passes the method group rather than a result, so the uplink sink can ask for the current
        // collector targets whenever it needs them.
        var getTargets = new OtelCollectorTargetProvider(tokenProvider).GetCurrentTargets;
        var sink = new TunnelOtlpUplinkSink(getTargets, _telemetrySpool, _telemetryHttpClient);
        // The scope is keyed by the profile's extracted id and named after the profile. Its Signin
        // part goes to the login objects and its SiteConnection part to the connected-state
        // factory.
        var sessionTelemetry = _telemetryDataSink.CreateSessionScope(profile.ExtractedId, sink, profileName: profile.Name);
        var sessionDetailsHandler = new SessionDetailsHandler();
        var actionCenter = new ActionCenter(_appConfig.ShortcutHandler);
        var certificateProvider = new CertificateProvider(SecureStorage, tokenProvider);
        var deviceClaimsHandler = _deviceClaimsHandlerFactory();

        // The connection timeout is read once here and fixed for this session's ControllerApi.
        var controllerApi = new ControllerApi(_appConfig.SecureStorage, _appConfig.SystemInformationProvider, certificateProvider, tokenProvider, _setup, deviceClaimsHandler,
            _overrideSrcIpProvider, TimeoutSettings.ConnectionTimeout);
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, SecureStorage, tokenProvider, SettingsManager.ProtectionProfileMode,
            sessionTelemetry.Signin);
        var loginHandlerFactory = new Components.Login.Handler.Factory.LoginHandlerFactory(_providerHandlerFactory, actionCenter, _statusProvider.AppSettings, SettingsManager, SecureStorage,
            controllerLoginApi, _appConfig.Fido2Handler, sessionTelemetry.Signin);
        var loginLogicFactory = new LoginLogicFactory(loginHandlerFactory, controllerLoginApi, actionCenter, sessionTelemetry.Signin);
        // Created after the login objects and before ConnectedLogicFactory, the only object here
        // that takes the driver.
        var vpnDriver = await _createVpnDriver(profile, sessionTelemetry).ConfigureAwait(false);
        var connectedLogicFactory = new ConnectedLogicFactory(tokenProvider, certificateProvider, controllerApi, deviceClaimsHandler, actionCenter, _appConfig, vpnDriver, _providerHandlerFactory, sessionDetailsHandler, _logPackageHandler, _overrideSrcIpProvider, sessionTelemetry.Signin,
            sessionTelemetry.SiteConnection);
        // SessionLogic's own async factory receives all the per-session objects, and its awaited
        // result is returned unchanged.
        return await SessionLogic.CreateAsync(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory, connectedLogicFactory, _appConfig, _versionUpdateLogic,
            _statusProvider, sessionDetailsHandler, certificateProvider, _clientType, controllerApi, controllerLoginApi, sessionTelemetry);
    }
}
