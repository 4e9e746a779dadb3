/*
 * Drives one profile's VPN session through a state machine of logging in, logged in and
 * disconnecting, and owns the sub-logic objects that each phase needs. CreateAsync builds the
 * instance and moves it from idle into logging in. The caller then calls ProcessAsync repeatedly,
 * which first applies any state queued by Logout and then runs the current state. The internal
 * ProcessLoggingInAsync, ProcessSubLogicAsync and ProcessDisconnectingAsync methods do the work of
 * each phase. PrepareStateAsync builds the login logic or the connected sub-logic set for a state,
 * and DiscardStateAsync tears them down again. Token, controller, device-network and update events
 * feed handlers that update settings, sites and the status that the status provider pushes to the
 * UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Telemetry;
using Shared.Utility.Json;
using Shared.Client.DeviceClaims;
using ConnectionStatus = Shared.Client.Logic.Components.Ui.ConnectionStatus;
using ErrorMessage = Shared.Client.Logic.Components.Ui.Types.ErrorMessage;

namespace Shared.Client.Logic.Components.Session;

public partial class SessionLogic
    : IStateLogic
    , ISessionLogic
{
    /// <summary>
    /// Holds the last client settings taken from the authorization data; the ClientSettings
    /// property is the way to change it, because its setter also pushes state.
    /// </summary>
    private ControllerDefinedClientSettings? _clientSettings;
    private string? _helpUrl;

    private readonly StatusProvider _statusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly IPlatformTools _platformTools;
    private readonly ClientType _clientType;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly ControllerApi _controllerApi;
    /// <summary>
    /// Holds the controller URL, identity provider, buffered consumables and keep-signed-in
    /// override that are handed to the login and connected factories. It is built once in the
    /// constructor and kept across logouts.
    /// </summary>
    private readonly LoginData _loginData;
    private readonly SessionTelemetryScope _sessionTelemetry;

    /// <summary>
    /// The login logic is built by PrepareStateAsync for a LoggingInState and the rest for a
    /// LoggedInState. DiscardStateAsync sets them back to null, so every use checks for null first.
    /// </summary>
    private VpnDriverLogic? _vpnDriverLogic;
    private ControllerLogic? _controllerLogic;
    private LoginLogic? _loginLogic;
    private UserActionLifeCycleLogic? _userActionLifeCycleLogic;
    private SitesLogic? _sitesLogic;
    private SiteStatusProvider? _siteStatusProvider;
    private IDeviceNetworkLogic? _deviceNetworkLogic;
    private ClientAppLogic? _clientAppLogic;

    /// <summary>
    /// Logout sets both of these. The message is handed once to the login logic in
    /// ProcessLoggingInAsync, and the flag decides in ProcessDisconnectingAsync whether stored
    /// credentials are wiped.
    /// </summary>
    private ErrorMessage? _logoutErrorMessage;
    private bool _removeCredentialsOnLogout;
    /// <summary>
    /// DisposeAsync sets this first, so a late entitlement update does not start a client update.
    /// </summary>
    private bool _disposing;

    /// <summary>
    /// Starts as SessionIdleState and is replaced only through UpdateInternalStateAsync.
    /// _queuedState holds a state requested by Logout until the next ProcessAsync applies it, so a
    /// later request overwrites an earlier one.
    /// </summary>
    private SessionLogicState _internalState;
    private SessionLogicState? _queuedState;

    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;

    public IActionCenter ActionCenter { get; }

    public SessionDetailsHandler SessionDetailsHandler { get; }

    /// <summary>
    /// False while no site status provider exists, which covers the whole time before login
    /// completes.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;

    public Profile Profile { get; }

    /// <summary>
    /// Set when this profile's controller fails a reachability probe while DNS still answers, or
    /// when a collective failover starts.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; }

    public Guid? RetryGuid { get; set; }

    /// <summary>
    /// Each assignment logs and pushes the full current state to the UI, even when the value is
    /// unchanged.
    /// </summary>
    public ControllerDefinedClientSettings? ClientSettings
    {
        get => _clientSettings;
        private set
        {
            Log.Debug("New client settings from controller.");
            _clientSettings = value;
            _statusProvider.SendCurrentState();
        }
    }

    public string? HelpUrl
    {
        get => _helpUrl;
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Identifies the collective from the CA certificate's lowercase SHA-256 thumbprint and the
    /// controller host. It returns null with a warning when either is missing, and that null is
    /// passed on unchanged to profile configuration updates.
    /// </summary>
    private ConfiguringCollectiveIdentifier? ConfiguringCollectiveIdentifier
    {
        get
        {
            if (_certificateProvider.CaCertificate == null)
            {
                Log.Warn("Certificate is null. Cannot create configuring collective identifier.");
                return null;
            }

            if (_loginData.ControllerUrl.Url?.Host == null)
            {
                Log.Warn("Login data controller URL is invalid or null. Cannot create configuring collective identifier.");
                return null;
            }

            return new ConfiguringCollectiveIdentifier(
                _certificateProvider.CaCertificate.GetSha256ThumbprintLower(),
                _loginData.ControllerUrl.Url.Host
            );
        }
    }

    /// <summary>
    /// Working while either the VPN driver or the sites logic is working. Otherwise Idle, which
    /// includes the time before login, when both are null.
    /// </summary>
    public LogicStatus Status =>
        _vpnDriverLogic?.Status == LogicStatus.Working
        || _sitesLogic?.Status == LogicStatus.Working
            ? LogicStatus.Working
            : LogicStatus.Idle;

    /// <summary>
    /// Construction is split because a constructor cannot await. The instance starts in
    /// SessionIdleState, and this method awaits the transition into LoggingInState before handing
    /// the instance out.
    /// </summary>
    public static async Task<SessionLogic> CreateAsync(
        ActionCenter actionCenter,
        Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi,
        SessionTelemetryScope sessionTelemetry
    )
    {
        var instance = new SessionLogic(
            actionCenter,
            profile,
            tokenProvider,
            deviceClaimsHandler,
            loginLogicFactory,
            connectedLogicFactory,
            appConfig,
            versionUpdateLogic,
            statusProvider,
            sessionDetailsHandler,
            certificateProvider,
            clientType,
            controllerApi,
            controllerLoginApi,
            sessionTelemetry
        );
        await instance.UpdateInternalStateAsync(new LoggingInState(instance));
        return instance;
    }

    /// <summary>
    /// Guards _lastNetworkActivity, which HandleNetworkIdleStatus writes from the VPN driver's
    /// callback and EvaluateIdleTimeoutAsync reads.
    /// </summary>
    private readonly object _networkActivityLock = new();
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

    /// <summary>
    /// Copies the dependencies, builds the login data and subscribes the handlers. DisposeAsync
    /// removes every subscription made here again.
    /// </summary>
    private SessionLogic(
        ActionCenter actionCenter,
        Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi,
        SessionTelemetryScope sessionTelemetry
    )
    {
        ActionCenter = actionCenter;
        _internalState = new SessionIdleState(this);
        Profile = profile;
        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _clientType = clientType;
        _controllerApi = controllerApi;
        _controllerLoginApi = controllerLoginApi;
        _sessionTelemetry = sessionTelemetry;

        // Both values are required because later code reads members of the login data's URL and
        // identity provider without checking the objects themselves for null.
        ArgumentNullException.ThrowIfNull(profile.ControllerUrl);
        ArgumentNullException.ThrowIfNull(profile.IdentityProvider);
        _loginData = new LoginData
        {
            ControllerUrl = profile.ControllerUrl,
            IdentityProvider = profile.IdentityProvider
        };

        ActionCenter.OnAppShortcutLaunchedAsync += HandleAppShortcutLaunchedAsync;
        // Confirmed message-of-the-day events go straight to the settings manager to be stored.
        ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

        // Claims token events go directly to the session details handler. Entitlement updates come
        // to this class instead, so it can apply settings, sites and client updates.
        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;

        _controllerApi.OnForceProfileSettingsAsync += HandleForceProfileSettingsAsync;

        // Collective failover can be triggered by the controller login API, the controller logic
        // and the sites logic; all three route to HandleOnCollectiveFailoverTriggeredAsync.
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;

        _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;

        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
    }

    /// <summary>
    /// Sets _disposing and unsubscribes first, so no handler starts work on objects that are being
    /// disposed. It then disposes each sub-logic that exists, then the controller login API and
    /// finally the session telemetry.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Log.Debug("Begin dispose");
        _disposing = true;

        ActionCenter.OnAppShortcutLaunchedAsync -= HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;
        _versionUpdateLogic.UpdateStateChangedAsync -= HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
        _controllerApi.OnForceProfileSettingsAsync -= HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;

        _logoutErrorMessage = null;

        if (_controllerLogic != null)
        {
            await _controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_deviceNetworkLogic != null)
        {
            _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
            _deviceNetworkLogic.OnResume -= HandleNetworkResume;
            _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
            _deviceNetworkLogic.Dispose();
        }

        _clientAppLogic?.Dispose();

        if (_loginLogic != null)
        {
            await _loginLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_sitesLogic != null)
        {
            await _sitesLogic.DisposeAsync().ConfigureAwait(false);
        }

        _siteStatusProvider?.Dispose();

        if (_vpnDriverLogic != null)
        {
            await _vpnDriverLogic.DisposeAsync().ConfigureAwait(false);
        }

        _controllerLoginApi.Dispose();

        await _sessionTelemetry.DisposeAsync();

        Log.Debug("Dispose finished");
    }

    /// <summary>
    /// Does nothing when already disconnected. Otherwise it marks sites as suspended and
    /// synchronizes the sites logic against an empty site set with the changed flag set. It then
    /// runs the VPN driver and client apps once, so the empty set is processed now rather than at
    /// the next ProcessAsync.
    /// </summary>
    public async Task SuspendAsync(bool byPolicy = false)
    {
        if (ConnectionStatus.IsDisconnected())
        {
            return;
        }

        if (_siteStatusProvider != null)
        {
            _siteStatusProvider.Suspended = true;
        }

        SessionDetailsHandler.Suspend(byPolicy);

        var currentTime = Time.GetTimeInSecondsSinceStart();
        if (_sitesLogic != null)
        {
            await _sitesLogic.SynchronizeSitesAsync(new Sites.Types.Sites(), true, currentTime).ConfigureAwait(false);
        }

        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);

        if (_clientAppLogic != null)
        {
            await _clientAppLogic.ProcessAsync().ConfigureAwait(false);
        }
    }

    public void ResetAllSitesDownTimeStamp() => _sitesLogic?.ResetAllSitesDownTimeStamp();

    /// <summary>
    /// Apart from showing Connecting, this forces a device claim update and resumes session
    /// details. Site config is reloaded only when a site status provider exists.
    /// </summary>
    public void Resume()
    {
        // Update internal state so the UI can update state.
        _internalState.ConnectionStatus = ConnectionStatus.Connecting;

        _controllerLogic?.ForceDeviceClaimUpdate();
        SessionDetailsHandler.Resume();
        if (_siteStatusProvider == null)
        {
            return;
        }

        _siteStatusProvider.Suspended = false;
        _siteStatusProvider.UpdateSiteConfig();
    }

    public void PortalBannerShown() => SessionDetailsHandler.OnPortalBannerShown();

    /// <summary>
    /// Goes through AddConsumableAsync, so an update that arrives before login completes is
    /// buffered and applied once the connected logic is created.
    /// </summary>
    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration) => 
        await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));

    public async Task AbortPendingUserActionsAsync(Type type)
    {
        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(type).ConfigureAwait(false);
        }
    }

    public enum ConnectedSitesStatus
    {
        None,
        Partially,
        All
    }

    /// <summary>
    /// Null when there is no sites logic, which lets callers tell "not logged in" apart from None.
    /// </summary>
    public ConnectedSitesStatus? GetConnectedSites() => _sitesLogic?.GetConnectedSites();

    /// <summary>
    /// Signs out after too much user idle time or, if enabled, too much network idle time toward
    /// the collective. It acts only while connected or suspended, and only when the authentication
    /// data sets a positive InactivityTimeoutMinutes; a disconnected session that is not suspended
    /// returns at once.
    /// </summary>
    public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
    {
        if (!_internalState.ConnectionStatus.IsDisconnected() || IsSuspended)
        {
            if (_tokenProvider.AuthenticationData is not { InactivityTimeoutMinutes: > 0 })
            {
                return;
            }
        }
        else
        {
            return;
        }

        // Example: 15 minutes gives 900 seconds, so 901 idle seconds logs out while exactly 900
        // does not; the same limit applies to network idle time.
        var idleTimeoutSeconds = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;

        // Check user input inactivity
        if (userSecondsIdle > idleTimeoutSeconds)
        {
            Log.Info($"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
            await IdleTimeoutLogoutAsync(currentTime);
            return;
        }

        // Check network inactivity (only if enabled)
        if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
        {
            return;
        }

        // Network idle time is measured from the last activity timestamp, which
        // HandleNetworkIdleStatus back-dates and PrepareStateAsync resets at login.
        double networkSecondsIdle;
        lock (_networkActivityLock)
        {
            networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
        }

        if (networkSecondsIdle <= idleTimeoutSeconds)
        {
            return;
        }

        Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                 $"for {networkSecondsIdle:F0} seconds.");
        await IdleTimeoutLogoutAsync(currentTime);
    }

    /// <summary>
    /// Only records the request and queues a DisconnectingState; nothing is torn down until
    /// ProcessAsync applies the queue. Calling it twice before then keeps the flag and message from
    /// the last call.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage? errorMessage = null)
    {
        Log.Debug($"Logout request with '{removeCredentials}'");
        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        _queuedState = new DisconnectingState(this);
    }

    /// <summary>
    /// Returns true when the probe completes and the token is not cancelled. It returns false when
    /// the probe throws while DNS still answers, and null when DNS is also unresponsive, which
    /// points to the local network rather than the controller.
    /// </summary>
    public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(async () =>
            {
                if (_loginData.IdentityProvider.Name == null)
                {
                    Log.Warn("Login data has null identity provider name. Skipping.");
                    return;
                }

                // Initializes the controller when that has not happened yet; otherwise it fetches
                // the identity provider by name as the probe.
                if (!_controllerLoginApi.IsControllerInitialized())
                {
                    await _controllerLoginApi.InitializeControllerAsync(_loginData.ControllerUrl, null,
                        _loginData.IdentityProvider.Name, null).ConfigureAwait(false);
                }
                else
                {
                    await _controllerApi.FetchIdentityProviderByNameAsync(_loginData.IdentityProvider.Name)
                        .ConfigureAwait(false);
                }
            }, cancellationToken);
        }
        catch (Exception)
        {
            // Any exception from the probe lands here, and a DNS check then decides whether the
            // controller or the local network is at fault.
            var dnsResponsive = await _controllerLoginApi.IsDnsResponsive();

            if (!dnsResponsive)
            {
                Log.Info("Looks like a local network problem, will not try other profiles yet.");
                return null;
            }
            
            // Marks this profile unavailable and cleans up the controller API, so another profile
            // can be tried.
            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();
            return false;
        }

        return !cancellationToken.IsCancellationRequested;
    }

    /// <summary>
    /// Settings forced by the controller are always applied with force set. Entitlement updates, by
    /// contrast, force them only for some client types or when the settings ask for it.
    /// </summary>
    private async Task HandleForceProfileSettingsAsync(ProfileSettingsContract profileSettings) => 
        await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(profileSettings, ConfiguringCollectiveIdentifier, true).ConfigureAwait(false);

    /// <summary>
    /// Handles the controller logic's refresh request. Only when the session is a fallback and the
    /// setup logic wants a reconnect on token renewal does it clear the group's unavailable times
    /// and reselect a profile; the return value tells the caller whether that happened.
    /// </summary>
    private bool HandleRefreshSelectedProfile()
    {
        if (_statusProvider.IsSessionFallback() is true 
            && _statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal()
           )
        {
            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            _statusProvider.SetupLogic.RefreshSelectedProfile();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Fills in each site's description and entitlement count from its entitlement token, then
    /// hands the list to the session details handler. A site with no token gets a null description
    /// and a count of 0.
    /// </summary>
    private void UpdateAvailableSites()
    {
        var sites = _sitesLogic?.GetSites();
        if (sites == null)
        {
            Log.Info("Sites logic sites list is null. Skipping.");
            return;
        }

        sites.ForEach(site =>
        {
            var siteEntitlement = _tokenProvider.GetEntitlementToken(site.Name);
            site.Description = siteEntitlement?.SiteInfo.Description;
            site.EntitlementCount = siteEntitlement?.SiteEntitlements.TotalCount ?? 0;
        });

        SessionDetailsHandler.UpdateSites(sites);
    }

    /// <summary>
    /// Does the local sign-out work that every disconnect shares: it clears tokens and unpauses the
    /// platform tools. Credential removal happens separately, in ClearLoginSettingsAsync.
    /// </summary>
    private void Logout()
    {
        Log.Info("Logging out from gateways and cleaning up.");
        _tokenProvider.CleanUp();
        _platformTools.Pause = false;
        Log.Info("Logout done.");
    }

    /// <summary>
    /// Removes the client certificate, the stored credentials and the OIDC refresh token, in that
    /// order. A missing profile or provider name skips only its own step, with a warning.
    /// </summary>
    private async Task ClearLoginSettingsAsync()
    {
        Log.Info("Removing VPN certificate.");
        await _certificateProvider.RemoveClientCertificateAsync(_loginData.ControllerUrl).ConfigureAwait(false);

        Log.Info("Removing credentials.");
        if (_settingsManager.Profile == null)
        {
            Log.Warn("Settings manager profile is null. Cannot remove credentials.");
        }
        else
        {
            await _secureStorage.RemoveCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
        }

        Log.Info("Removing OIDC refresh token.");
        if (_loginData.IdentityProvider.Name == null)
        {
            Log.Warn("Identity provider name is null. Cannot remove credentials.");
        }
        else
        {
            await _secureStorage.RemoveOidcRefreshTokenAsync(_loginData.IdentityProvider.Name).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks entitlement tokens as fully expired, whereas an IP address change marks them only as
    /// expiring.
    /// </summary>
    private void HandleDeviceClaimsNeedUpdate()
    {
        _controllerLogic?.ForceDeviceClaimUpdate();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    private async Task HandleNetworkSuspendAsync() => await SuspendAsync(byPolicy: true).ConfigureAwait(false);

    private void HandleNetworkResume() => Resume();

    /// <summary>
    /// On a new IP address, resets the controller retry timer, forces a device claim update, marks
    /// entitlement tokens as expiring and clears every site's down timestamp.
    /// </summary>
    private void HandleIpAddressChange()
    {
        _controllerLogic?.ResetRetryTimer();
        _controllerLogic?.ForceDeviceClaimUpdate();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        ResetAllSitesDownTimeStamp();
    }

    /// <summary>
    /// Copies the update result into the app settings and pushes state. The downloading and error
    /// flags come from the result state, so any other state clears both. The method runs
    /// synchronously and returns a completed task.
    /// </summary>
    private Task HandleUpdateStateChangedAsync(UpdateClientResult updateResult)
    {
        var updateClientData = _statusProvider.AppSettings.UpdateClientData;
        updateClientData.UpdateLink = updateResult.UpdateLink;
        updateClientData.IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware;
        updateClientData.IsDownloading = updateResult.State == UpdateClientState.Downloading;
        updateClientData.HasError = updateResult.State == UpdateClientState.Error;
        _statusProvider.SendCurrentState();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Before the user-action logic exists, the consumable is buffered in the login data.
    /// PrepareStateAsync hands that buffer to the new user-action logic for a LoggedInState.
    /// </summary>
    private async Task AddConsumableAsync(IConsumable updateConsumable)
    {
        if (_userActionLifeCycleLogic == null)
        {
            _loginData.Consumables.Add(updateConsumable);
            return;
        }

        await _userActionLifeCycleLogic.ConsumeAsync(updateConsumable);
    }

    /// <summary>
    /// Only failed launches are handled, and they are dropped when no user-action logic exists.
    /// </summary>
    private async Task HandleAppShortcutLaunchedAsync(string uri, string source, bool succeeded)
    {
        if (!succeeded && _userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.ConsumeAsync(new UnsupportedShortcutConsumable(source)).ConfigureAwait(false);
        }
    }

    private void HandleSessionDetailsUpdated() => 
        _statusProvider.SendCurrentState();

    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites) => 
        _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);

    /// <summary>
    /// The driver reports seconds idle, so the last activity is back-dated: 120 seconds idle sets
    /// it to two minutes before now.
    /// </summary>
    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            _lastNetworkActivity = (DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle));
        }
    }

    /// <summary>
    /// When the identity provider has RememberMe set to true, this calls Logout(false) and keeps
    /// credentials. In every other case, including a provider without RememberMe, credentials are
    /// removed. While suspended, ProcessAsync runs at once so the queued disconnect is applied
    /// right away.
    /// </summary>
    private async Task IdleTimeoutLogoutAsync(Time currentTime)
    {
        var removeCredentials = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;

        Logout(!removeCredentials, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));

        if (IsSuspended)
        {
            await ProcessAsync(currentTime);
        }
    }

    /// <summary>
    /// Applies a new set of entitlement tokens. In order, it handles profile configuration for
    /// client types that support it, then client settings and the help URL, site UUIDs, session
    /// details, the keep-signed-in, SAML and auto-start policies, and finally a client update if a
    /// URL is given.
    /// </summary>
    private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData? authorizationData)
    {
        _deviceNetworkLogic?.ResetTimeout();

        // Web, Connector, Sso and Plap clients skip profile configuration. For the other types,
        // Headless and Service always force it, and the rest force it only when the settings say
        // Force.
        if (_clientType != ClientType.Web && _clientType != ClientType.Connector &&
            _clientType is not (ClientType.Sso or ClientType.Plap))
        {
            var forceProfileSettings = _clientType is ClientType.Headless or ClientType.Service ||
                                       (authorizationData?.ProfileSettings is { Force: true });
            await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
                authorizationData?.ProfileSettings,
                ConfiguringCollectiveIdentifier,
                forceProfileSettings);
        }
        else
        {
            // These client types ignore profile settings; an admin-controlled set is only logged.
            if (authorizationData?.ProfileSettings is { ControlledByAdmin: true })
            {
                Log.Info("Client type doesn't support profile configuration. Disregarding.");
            }
        }

        // These read the token provider's current authorization data rather than the parameter,
        // and each setter pushes state.
        ClientSettings = _tokenProvider.AuthorizationData?.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData?.HelpUrl;
        _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);

        var tokens = authorizationData?.Tokens;
        // The sites logic may not exist yet; when PrepareStateAsync creates it, it applies the
        // token UUIDs itself.
        if (tokens != null && _sitesLogic != null)
        {
            _sitesLogic.UpdateSiteUuids(tokens);
        }

        await SessionDetailsHandler.OnNewEntitlementTokensAsync(authorizationData).ConfigureAwait(false);

        // Service restart should not change any settings from now, it will have its base off the IPC Server client instance as of now.
        if (_clientSettings != null && !_settingsManager.IsService)
        {
            if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
            {
                Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                if (_settingsManager.Profile == null)
                {
                    Log.Warn("Settings manager profile is null. Cannot remove credentials.");
                }
                else
                {
                    await _secureStorage.RemoveCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
                }
            }

            // Default leaves the local setting alone; Enabled or Disabled overrides it.
            if (_clientSettings.SamlAutoSignIn != Toggle.Default)
            {
                _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
            }

            if (_clientSettings.AutoStart != Toggle.Default)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
            }
        }

        Log.Trace("Client auto-update URL '" + authorizationData?.ClientUpdateUrl + "'");
        // No update is started without a URL, and none is started once disposal has begun.
        if (string.IsNullOrEmpty(authorizationData?.ClientUpdateUrl))
        {
            return;
        }

        if (_disposing)
        {
            Log.Debug("Skipping auto-update because disposing");
            return;
        }

        Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");

        // A failed trigger is only logged.
        var success = await _versionUpdateLogic.TriggerVersionUpdateAsync(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate)
            .ConfigureAwait(false);
        if (!success)
        {
            Log.Warn("Failed to trigger client version update.");
        }
    }

    public void HandleConnectionStatusChanged() => _statusProvider.SendCurrentState();

    internal void CompleteSigninTelemetryForConnectionStatus(ConnectionStatus connectionStatus) =>
        _sessionTelemetry.Signin.CompleteSigninForConnectionStatus(connectionStatus);

    /// <summary>
    /// Fails over to another profile in a group. It declines when not in a group, when the group's
    /// first unavailable time is under a minute old (a missing time counts as now), or when DNS is
    /// unresponsive. Otherwise it marks this profile unavailable, enables auto-login and reselects
    /// a profile. Example: a first unavailable time 30 seconds ago gives 0.5 minutes, so it waits.
    /// </summary>
    private async Task<bool> HandleOnCollectiveFailoverTriggeredAsync()
    {
        if (!_statusProvider.IsProfileGroup)
        {
            return false;
        }

        Log.Info("Collective failover triggered.");

        var firstUnavailableAt = _statusProvider.GetFirstUnavailableAtAtInGroup() ?? DateTimeOffset.Now;

        if ((DateTimeOffset.Now - firstUnavailableAt).TotalMinutes < 1)
        {
            Log.Warn("All profiles are unavailable. Waiting until next retry.");
            return false;
        }

        var dnsResponsive = await _controllerLoginApi.IsDnsResponsive().ConfigureAwait(false);

        if (!dnsResponsive)
        {
            Log.Info("Looks like a local network problem, skipping failover.");
            return false;
        }

        UnavailableAt = DateTimeOffset.UtcNow;
        _statusProvider.ShouldAutoLogin = true;
        _statusProvider.MarkCollectiveFailoverPending();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        return true;
    }

    /// <summary>
    /// Applies any queued state before running the current one, so a Logout takes effect on the
    /// next call. Only InvalidOperationException is caught: it is logged, the controller and login
    /// logic are disposed and the state stays as it was. Other exceptions propagate.
    /// </summary>
    public async Task ProcessAsync(Time currentTime)
    {
        await UpdateToQueuedStateAsync();
        try
        {
            await _internalState.ProcessAsync(currentTime);
        }
        catch (InvalidOperationException e)
        {
            Log.Warn("InvalidOperationException in Session Process: " + e.Message);
            if (_controllerLogic != null)
            {
                await _controllerLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (_loginLogic != null)
            {
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// True only when the first pending login action carries error code 402. It is false when there
    /// is no such action or no message.
    /// </summary>
    public bool IsLicenseExpiredErrorMessage() =>
        _statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.ErrorMessage?.Code == 402;

    public void ClearLoginErrorMessage() => 
        _statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.RemoveErrorMessage();

    /// <summary>
    /// Runs each connected sub-logic once. Nothing runs while the platform says it should not be
    /// running. The device network logic runs even while suspended, and everything after it stops
    /// while suspended.
    /// </summary>
    internal async Task ProcessSubLogicAsync(Time currentTime)
    {
        if (!_platformTools.ShouldIBeRunning)
        {
            return;
        }

        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        if (IsSuspended)
        {
            return;
        }

        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.ProcessAsync().ConfigureAwait(false);
        }

        if (_controllerLogic != null)
        {
            await _controllerLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        // The VPN driver runs before site synchronization, and the available sites are rebuilt
        // last so they reflect this pass.
        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);

        Sites.Types.Sites? sites = null;
        // The sites logic receives the adapters' site set only when it changed; otherwise it gets
        // null with the flag false.
        var updatedSitesFromAdapters = _siteStatusProvider?.GetSitesOnChange(out sites) ?? false;
        if (_sitesLogic != null)
        {
            await _sitesLogic.SynchronizeSitesAsync(sites, updatedSitesFromAdapters, currentTime).ConfigureAwait(false);
        }

        if (_clientAppLogic != null)
        {
            await _clientAppLogic.ProcessAsync().ConfigureAwait(false);
        }

        UpdateAvailableSites();
    }

    /// <summary>
    /// An incompatible driver API is only logged and the session continues. A driver malfunction
    /// queues a logout that keeps credentials and shows the exception message.
    /// </summary>
    private async Task ProcessVpnDriverAsync(Time currentTime)
    {
        try
        {
            if (_vpnDriverLogic != null)
            {
                await _vpnDriverLogic.ProcessAsync(currentTime).ConfigureAwait(false);
            }
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
        }
        catch (VpnDriverMalfunctionException e)
        {
            Log.Error("Error in TUN driver. Error: " + e.Message);
            Logout(removeCredentials: false, errorMessage: new ErrorMessage(e.Message));
        }
    }

    /// <summary>
    /// Runs the login logic with the pending logout message and flag, and clears the message right
    /// after so it is passed on only once. When login reports done, this moves to LoggedInState and
    /// immediately runs the device network, the VPN driver and a full sub-logic pass instead of
    /// waiting for the next tick.
    /// </summary>
    internal async Task ProcessLoggingInAsync(Time currentTime)
    {
        if (_loginLogic == null)
        {
            return;
        }

        var done = await _loginLogic.ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
        _logoutErrorMessage = null;
        if (!done)
        {
            return;
        }

        Log.Debug("Login finished.");
        await UpdateInternalStateAsync(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);
        await ProcessSubLogicAsync(currentTime).ConfigureAwait(false);
    }

    /// <summary>
    /// Finishes a logout. Only when requested does it wipe stored credentials, cookies, remember-me
    /// and the certificate pin. It then clears tokens, carries the policy's keep-signed-in value
    /// into the login data for the next login, cleans up the action center and session details, and
    /// returns to LoggingInState.
    /// </summary>
    internal async Task ProcessDisconnectingAsync()
    {
        Log.Info("Disconnecting.");

        if (_removeCredentialsOnLogout)
        {
            await ClearLoginSettingsAsync().ConfigureAwait(false);
            _platformTools.ClearCookies();
            await _statusProvider.AppSettings.Setup.ClearRememberMeAsync().ConfigureAwait(false);
            (Profile.IdentityProvider as CertificateIdentityProvider)?.SecureCertificate?.RemoveCertificatePin();
        }

        Logout();

        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;

        await ActionCenter.CleanUpAsync().ConfigureAwait(false);
        SessionDetailsHandler.CleanUp();

        _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
        await UpdateInternalStateAsync(new LoggingInState(this));
        // Set after the transition so the next login does not start automatically; the login logic
        // reads this value through a delegate each time.
        _statusProvider.ShouldAutoLogin = false;

        // Clears the group's unavailable times and reselects a profile, as the failover path does.
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    /// <summary>
    /// The queue is cleared once the transition has been attempted, even when the current state
    /// refused it.
    /// </summary>
    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
        {
            return;
        }

        Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
        await UpdateInternalStateAsync(_queuedState);
        _queuedState = null;
    }

    /// <summary>
    /// The current state decides through DoTransitionAsync. On refusal the current state stays and
    /// nothing is logged.
    /// </summary>
    private async Task UpdateInternalStateAsync(SessionLogicState newState)
    {
        if (!await _internalState.DoTransitionAsync(newState))
        {
            return;
        }

        Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
        _internalState = newState;
    }

    /// <summary>
    /// Builds the sub-logic for a state. A LoggingInState gets a fresh login logic that reads
    /// ShouldAutoLogin live and is told whether the client is Sso or Plap. A LoggedInState gets the
    /// connected set, created in dependency order.
    /// </summary>
    public async Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");

        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = _loginLogicFactory.Create(_loginData, () => _statusProvider.ShouldAutoLogin,
                    _clientType is ClientType.Sso or ClientType.Plap);
                break;
            case LoggedInState:
                // The site status provider comes first because the device network, VPN driver,
                // sites and controller logic all take it.
                var siteStatusProvider = await _connectedLogicFactory
                    .CreateSiteStatusProviderAsync(_loginData)
                    .ConfigureAwait(false);
                _siteStatusProvider = siteStatusProvider;
                _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                await _deviceNetworkLogic.InitializeAsync().ConfigureAwait(false);
                _deviceNetworkLogic.OnSuspendAsync += HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume += HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;

                _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;


                // Reset so network idle time counts from this login, not from the creation of the
                // session object or from an earlier login.
                lock (_networkActivityLock)
                {
                    _lastNetworkActivity = DateTimeOffset.UtcNow;
                }

                // The user-action logic must exist before the sites, client app and controller
                // logic, which all take it; consumables buffered before login are handed over
                // here.
                _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables).ConfigureAwait(false);
                _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic, _siteStatusProvider);
                _sitesLogic.OnAllSitesUnavailableAsync += HandleOnCollectiveFailoverTriggeredAsync;

                // Token UUIDs that arrived before the sites logic existed are applied here.
                var tokens = _tokenProvider.AuthorizationData?.Tokens;
                if (tokens != null)
                {
                    _sitesLogic.UpdateSiteUuids(tokens);
                }

                _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic, _userActionLifeCycleLogic);
                _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData?.SiteEntitlements
                                                      ?? []);
                _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData,
                    _userActionLifeCycleLogic, _siteStatusProvider);
                _controllerLogic.OnLogout += Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;

                // Loads the site config only after every connected sub-logic exists.
                _siteStatusProvider.UpdateSiteConfig();

                break;
        }
    }

    /// <summary>
    /// Tears down what a state owned. Leaving LoggingInState only drops the login logic reference.
    /// Leaving LoggedInState unsubscribes and disposes the controller and user-action logic inside
    /// the sign-out telemetry, and detaches the idle callback. The device network, VPN driver, site
    /// status, sites and client app logic stay until a DisconnectingState is discarded.
    /// </summary>
    public async Task DiscardStateAsync(IInternalState internalState)
    {
        Log.Debug("Discard state '" + internalState.PrintClassName() + "'");

        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = null;
                break;
            case LoggedInState:
                await _sessionTelemetry.Signin.RunSignoutAsync(async () =>
                {
                    if (_controllerLogic != null)
                    {
                        _controllerLogic.OnLogout -= Logout;
                        _controllerLogic.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                        _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;

                        await _controllerLogic.DisposeAsync().ConfigureAwait(false);
                    }

                    _controllerLogic = null;

                    if (_userActionLifeCycleLogic != null)
                    {
                        await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
                    }

                    _userActionLifeCycleLogic = null;
                    if (_vpnDriverLogic != null)
                    {
                        _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                    }
                }).ConfigureAwait(false);
                break;
            case DisconnectingState:
                if (_deviceNetworkLogic != null)
                {
                    _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
                    _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                    _deviceNetworkLogic.Dispose();
                }

                _deviceNetworkLogic = null;
                if (_vpnDriverLogic != null)
                {
                    await _vpnDriverLogic.DisposeAsync().ConfigureAwait(false);
                }

                _vpnDriverLogic = null;

                _siteStatusProvider?.Dispose();
                _siteStatusProvider = null;
                if (_sitesLogic != null)
                {
                    _sitesLogic.OnAllSitesUnavailableAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                    await _sitesLogic.DisposeAsync().ConfigureAwait(false);
                }

                _sitesLogic = null;

                _clientAppLogic?.Dispose();
                _clientAppLogic = null;
                break;
        }
    }

    /// <summary>
    /// Writes the entitlement contracts as indented JSON to entitlements.json in the given
    /// directory, replacing any file already there. It then lets the VPN driver log its own
    /// information.
    /// </summary>
    public async Task LogExtraInfoAsync(string systemTempDir)
    {
        var entitlementsJson = SessionDetailsHandler.GetEntitlementsContracts().ToJson(Serializer.IndentedJson);
        File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlementsJson);
        if (_vpnDriverLogic != null)
        {
            await _vpnDriverLogic.LogExtraInfoAsync().ConfigureAwait(false);
        }
    }
}
