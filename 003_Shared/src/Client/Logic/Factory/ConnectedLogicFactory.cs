/*
 * Builds the per-connection logic objects of a signed-in client from one set of shared services
 * that are passed in once through the constructor. CreateSiteStatusProviderAsync must run before
 * controller, sites and device network logic are built, because each of them takes its result as
 * an argument. CreateUserActionLifeCycleLogic must likewise come before CreateControllerLogic.
 * Three methods read the controller URL or identity provider from the LoginData they receive. Only
 * CreateVpnDriverLogic attaches an event handler to the object it returns.
 */
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.App.Interfaces;
using Shared.Service.Interfaces;
using Shared.Telemetry;
using Shared.Telemetry.Uplink;

namespace Shared.Client.Logic.Factory
{
    public class ConnectedLogicFactory
    {
        /// <summary>
        /// Every object built here gets this token provider, except where a method takes its own
        /// ITokenProvider argument.
        /// </summary>
        private readonly ITokenProvider _tokenProvider;
        private readonly CertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly DeviceClaimsHandler _deviceClaimsHandler;
        private readonly IActionCenter _actionCenter;
        private readonly AppConfiguration _appConfig;
        private readonly IVpnDriver _vpnDriver;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SessionDetailsHandler _sessionDetailsHandler;
        private readonly LogPackageHandler _logPackageHandler;
        private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
        private readonly SigninTelemetryScope _signinTelemetry;
        private readonly SiteConnectionTelemetry _siteConnectionTelemetry;

        /// <summary>
        /// The constructor only stores the references; no argument is checked for null here.
        /// </summary>
        public ConnectedLogicFactory(ITokenProvider tokenProvider, CertificateProvider certificateProvider, ControllerApi controllerApi,
            DeviceClaimsHandler deviceClaimsHandler, IActionCenter actionCenter, AppConfiguration appConfig, IVpnDriver vpnDriver, ProviderHandlerFactory providerHandlerFactory,
            SessionDetailsHandler sessionDetailsHandler, LogPackageHandler logPackageHandler, OverrideSrcIpProvider overrideSrcIpProvider,
            SigninTelemetryScope signinTelemetry, SiteConnectionTelemetry siteConnectionTelemetry)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _deviceClaimsHandler = deviceClaimsHandler;
            _actionCenter = actionCenter;
            _appConfig = appConfig;
            _vpnDriver = vpnDriver;
            _providerHandlerFactory = providerHandlerFactory;
            _sessionDetailsHandler = sessionDetailsHandler;
            _logPackageHandler = logPackageHandler;
            _overrideSrcIpProvider = overrideSrcIpProvider;
            _signinTelemetry = signinTelemetry;
            _siteConnectionTelemetry = siteConnectionTelemetry;
        }

        public VpnDriverLogic CreateVpnDriverLogic(ISiteStatusProvider siteStatusProvider)
        {
            // TimeoutSettings.CreateBackoffTimeout is called once for each VpnDriverLogic built.
            var vpnLogic = new VpnDriverLogic(_vpnDriver, TimeoutSettings.CreateBackoffTimeout(), siteStatusProvider, _certificateProvider, _signinTelemetry, _siteConnectionTelemetry);
            // Each call subscribes the shared session details handler to the new instance's status
            // event, and nothing here unsubscribes it. The handler therefore hears from every
            // VpnDriverLogic this factory creates.
            vpnLogic.OnVpnStatusUpdated += _sessionDetailsHandler.OnNewVpnStatus;

            return vpnLogic;
        }

        /// <summary>
        /// Uses the tokenProvider argument rather than the _tokenProvider field, so the caller
        /// decides which token source the client app logic sees.
        /// </summary>
        public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, IClientAppSourcesProvider appSourcesProvider, IUserActionInteractionProvider userActionInteractionProvider)
        {
            return new ClientAppLogic(appSourcesProvider, userActionInteractionProvider, _actionCenter, tokenProvider);
        }

        public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
        {
            // Joins the login's identity provider and controller URL with the shared services,
            // plus the FIDO2 handler and settings manager taken from the app configuration.
            return new UserActionLifeCycleLogic(loginData.IdentityProvider, _actionCenter, _controllerApi, _deviceClaimsHandler, _providerHandlerFactory, _appConfig.Fido2Handler, _tokenProvider, _appConfig.SettingsManager, loginData.ControllerUrl);
        }

        public async Task<SiteStatusProvider> CreateSiteStatusProviderAsync(LoginData loginData)
        {
            // ConfigureAwait(false) lets the rest of the method run off the caller's context.
            var isAlwaysOn = await _appConfig.SystemInformationProvider.IsAlwaysOnAsync().ConfigureAwait(false);
            // The always-on flag is true only when the client runs as a service and the system
            // reports always-on; for example, IsService true with IsAlwaysOnAsync false gives
            // false.
            return new SiteStatusProvider(loginData.ControllerUrl, _tokenProvider, _certificateProvider, _overrideSrcIpProvider, _appConfig.SettingsManager.IsService && isAlwaysOn);
        }

        public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
        {
            // The device claims interval setting is divided by 1000 before it is handed over, so a
            // setting of 300000 reaches ControllerLogic as 300.
            return new ControllerLogic(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActionLifeCycleLogic,
                _tokenProvider, _certificateProvider, siteStatusProvider, _appConfig.SettingsManager.TimeoutSettings.DeviceClaimsUpdateInterval / 1000);
        }

        public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, IRemedyConsumer remedyConsumer, SiteStatusProvider siteStatusProvider)
        {
            // Like CreateClientAppLogic, this takes its token provider as an argument. The gateway
            // factory gets a text communication factory over the shared VPN driver, plus the same
            // site status provider.
            return new SitesLogic(new GatewayLogicFactory(new VpnDriverTextCommunicationFactory(_vpnDriver), tokenProvider,
                _deviceClaimsHandler, siteStatusProvider, remedyConsumer, _logPackageHandler));
        }

        public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
        {
            // Web settings get NullDeviceNetworkLogic and never use the token, site status or
            // system information dependencies; all other settings get DeviceNetworkLogic.
            if (_appConfig.SettingsManager.IsWeb)
                return new NullDeviceNetworkLogic();
            return new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _appConfig.SystemInformationProvider);
        }
    }
}
