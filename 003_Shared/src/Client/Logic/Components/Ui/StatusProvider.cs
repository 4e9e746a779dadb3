/*
 * Sits between the UI-facing callers and the session, setup, storage and update components:
 * commands such as logout, suspend, profile switch and client update are forwarded to those
 * components, and their events are relayed back out through this class's own events. Most relays
 * end by raising OnSendCurrentState, a signal with no payload, so listeners re-read state from the
 * properties here. Those properties read through the SessionCollection's current session logic and
 * fall back to default instances or values when no session exists. SessionCollectionLogic is
 * assigned after construction through its setter, and until then every call routed to it does
 * nothing. Web profile reloads requested while a connection is active are deferred until the next
 * Logout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;
using Profile = Shared.Client.Logic.Components.Profiles.Profile;


namespace Shared.Client.Logic.Components.Ui
{

    /// <summary>
    /// The main logic class extends different actions regarding updating the <see cref="IUiProvider"/> state,
    /// sending commands to different components within the logic and executing change events in a particular order. 
    /// </summary>
    public class StatusProvider : IActionCenterConsumer
    {
        private readonly LogPackageHandler _logPackageHandler;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        public readonly AppSettings AppSettings;

        private readonly IVersionUpdateLogic _versionUpdateLogic;

        public event SuspendOrResumeDelegate? OnSuspendOrResume;

        public event CleanUpStateDelegate? OnCleanUpState;

        public event SendCurrentStateDelegate? OnSendCurrentState;

        public event SendStoredSettingsDelegate? OnSendStoredSettings;

        public event SendToastNotificationDelegate? OnSendToastNotification;

        public event SendUiNavigationDelegate? OnSendUiNavigation;

        public event SendOsNotificationDelegate? OnSendOsNotification;

        public event ShutdownDelegate? OnShutdown;

        public event ReadyDelegate? OnReady;

        public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
        public event SamlLinkDelegate? OnSendSamlLink;

        public event WeblinkActivatedDelegate? OnSendWeblink;

        public event RemoteSessionActivatedDelegate? OnSendRemoteSession;

        public event LogoutDelegate? OnLogout;

        public event System.Action? OnWebStatusUpdated;

        /// <summary>
        /// Set by ReloadWebProfiles when the connection is not idle; Logout clears it and then runs
        /// the deferred reload.
        /// </summary>
        private bool _profilesNeedReload;
        private readonly SessionCollection _sessionCollection;

        public SetupLogic SetupLogic { get; }
        private SessionCollectionLogic? _sessionCollectionLogic;
        public SessionCollectionLogic? SessionCollectionLogic
        {
            private get => _sessionCollectionLogic;
            // Assigning a non-null instance subscribes this provider to that instance's events;
            // assigning null clears the field and subscribes to nothing. The getter is private, so
            // outside code can only assign.
            set
            {
                _sessionCollectionLogic = value;
                if (_sessionCollectionLogic != null)
                {
                    _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                    _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
                    // The profile id selected by the session collection logic is persisted
                    // straight into the settings manager.
                    _sessionCollectionLogic.OnProfileSelected += (profileId) => _settingsManager.Profile = profileId;
                    _sessionCollectionLogic.OnSendToastNotification += SendToastNotification;
                    _sessionCollectionLogic.OnSendUiNavigation += SendUiNavigation;
                    _sessionCollectionLogic.OnSendOsNotification += SendOsNotification;
                }
            }
        }
        /// <summary>
        /// Returns null when no session collection logic is assigned, so callers can tell "not
        /// known yet" apart from true and false.
        /// </summary>
        public bool? IsSessionFallback() => _sessionCollectionLogic?.IsFallbackSession();
        public DateTimeOffset? GetFirstUnavailableAtAtInGroup() => _sessionCollectionLogic?.GetFirstUnavailableAtAtInGroup();
        /// <summary>
        /// Looked up from the collection on every access, so each property built on it follows the
        /// current session as soon as the collection switches.
        /// </summary>
        private ISessionLogic? CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

        /// <summary>
        /// Returned by AppShortcutStore when there is no action center, so that property never
        /// yields null.
        /// </summary>
        private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();

        public IActionCenter? ActionCenter => CurrentSessionLogic?.ActionCenter;
        public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

        /// <summary>
        /// Null-conditional assignment: when no session collection logic is assigned, nothing is
        /// set.
        /// </summary>
        public void ManuallyTriggeredFallback() => _sessionCollectionLogic?.IsManuallyTriggeredFallback = true;


        /// <summary>
        /// Fallback for ClientSettings while no session exists, so callers always get an instance.
        /// </summary>
        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();

        public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;

        public string? HelpUrl => CurrentSessionLogic?.HelpUrl;

        public bool ShouldAutoLogin { get; set; }

        /// <summary>
        /// True only when a session exists and its profile has a Grouping; false with no session or
        /// no profile.
        /// </summary>
        public bool IsProfileGroup => CurrentSessionLogic?.Profile?.Grouping != null;

        private readonly Session.SessionDetailsHandler _sessionDetailsHandlerDefault = new Session.SessionDetailsHandler();
        public Session.SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

        /// <summary>
        /// Reports Idle when no session exists, and ReloadWebProfiles treats Idle as the state in
        /// which reloading right away is allowed.
        /// </summary>
        public Ui.ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? Ui.ConnectionStatus.Idle;

        public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

        public string? CurrentCollective => CurrentSessionLogic?.Profile?.CaFingerprint;

        public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();


        public IReadOnlyList<string>? ProfilesControlledByAdminCollectives

        {
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set => _settingsManager.ProfilesControlledByAdminCollectives = value;
        }

        /// <summary>
        /// Returns a fresh empty list rather than null when there is no action center.
        /// </summary>
        public List<IAction> GetPendingConsumerActions()
        {
            return ActionCenter != null ? ActionCenter.GetPendingConsumerActions() : new List<IAction>();
        }

        public IUserAction? GetUserActionFromId(string id) => ActionCenter?.GetUserActionFromId(id);

        /// <summary>
        /// Subscribes to the setup, log package, secure storage and session collection events here;
        /// SessionCollectionLogic is not a parameter and has to be assigned separately afterwards.
        /// </summary>
        public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager, ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, IVersionUpdateLogic versionUpdateLogic, AppSettings appSettings, SessionCollection sessionCollection)
        {
            SetupLogic = setupLogic;

            _versionUpdateLogic = versionUpdateLogic;

            SetupLogic.OnSetupUpdated += SendCurrentState;

            _logPackageHandler = logPackageHandler;
            _logPackageHandler.OnSaveLogsAsync += HandleSaveLogsAsync;

            _settingsManager = settingsManager;

            _secureStorage = secureStorage;
            _secureStorage.OnReload += ReloadWebProfiles;

            _systemInformationProvider = systemInformationProvider;

            AppSettings = appSettings;

            _sessionCollection = sessionCollection;
            _sessionCollection.OnSessionChanging += HandleSessionChanging;

            _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
        }

        public void HandleIsClientUpdatingState(bool isUpdating)
        {
            AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
            SendCurrentState();
        }

        /// <summary>
        /// Records the switch as in progress, stamped with local time, then signals listeners to
        /// re-read state.
        /// </summary>
        private void HandleOnStartProfileSwitch()
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation()
            {
                SwitchingStatus = ProfileSwitching.Switching,
                Timestamp = new DateTimeOffset(DateTime.Now)
            };
            SendCurrentState();
        }

        /// <summary>
        /// Moves the status to Done only when it is currently Switching, so a finish without a
        /// matching start leaves LastProfileSwitch unchanged. No state signal is raised here.
        /// </summary>
        private void HandleOnFinishProfileSwitch()
        {
            if (AppSettings.LastProfileSwitch?.SwitchingStatus == ProfileSwitching.Switching)
            {
                AppSettings.LastProfileSwitch = new SwitchingProfileInformation()
                {
                    SwitchingStatus = ProfileSwitching.Done,
                    Timestamp = new DateTimeOffset(DateTime.Now)
                };
            }
        }

        /// <summary>
        /// The detach step reads ActionCenter and SessionDetailsHandler through
        /// CurrentSessionLogic, so it removes handlers from whatever session the collection reports
        /// as current when this event fires. Only after that does it attach to the session passed
        /// in. With no current session, the detach runs against the default details handler.
        /// </summary>
        private void HandleSessionChanging(ISessionLogic? sessionLogic)
        {
            if (ActionCenter != null)
            {
                ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendRemoteSession -= NotifyOnSendRemoteSession;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState;
            }

            if (SessionDetailsHandler is { } lastSessionDetailsHandler)
                lastSessionDetailsHandler.OnWebStatusUpdated -= OnWebStatusUpdated;

            // With a null session the old handlers are already removed, nothing new is attached
            // and OnWebStatusUpdated is not raised.
            if (sessionLogic == null)
            {
                Log.Info("No session currently in use");
                return;
            }

            if (sessionLogic.SessionDetailsHandler is { } newSessionDetailsHandler)
                newSessionDetailsHandler.OnWebStatusUpdated += OnWebStatusUpdated;

            // Raised once right after attaching, so listeners refresh their web status for the new
            // session even before that session reports a change.
            OnWebStatusUpdated?.Invoke();

            Log.Debug("Session has been updated");

            // ActionCenter is dereferenced directly on the incoming session, so a non-null session
            // is expected to carry one.
            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendRemoteSession += NotifyOnSendRemoteSession;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }

        /// <summary>
        /// Carries no data; subscribers read ConnectionStatus, ClientSettings and the other
        /// properties themselves.
        /// </summary>
        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// Passes null as the second argument to the collection's logout. A reload deferred by
        /// ReloadWebProfiles runs after the logout; the flag is cleared first, so a second Logout
        /// does not reload again. The reload task is not awaited.
        /// </summary>
        public void Logout(bool clearCredentials)
        {
            Log.Debug("Logging out");

            _sessionCollectionLogic?.Logout(clearCredentials, null);
            if (_profilesNeedReload)
            {
                _profilesNeedReload = false;
                SetupLogic.ReloadProfilesForWebAsync();
            }
        }

        /// <summary>
        /// When no session collection logic is assigned, it awaits a completed task, so the suspend
        /// notification and state signal still fire.
        /// </summary>
        public async Task SuspendAsync()
        {
            Log.Debug("Suspending");
            await (SessionCollectionLogic?.SuspendAsync() ?? Task.CompletedTask);
            NotifyOnSuspendOrResume();
        }


        public void Resume()
        {
            Log.Debug("Resuming");
            SessionCollectionLogic?.Resume();
            NotifyOnSuspendOrResume();
        }

        public void Shutdown()
        {
            Log.Debug("Shutting down");
            OnShutdown?.Invoke();
        }

        /// <summary>
        /// A null id is logged and ignored. SetProfileAsync is started but not awaited, so this
        /// returns before the switch completes.
        /// </summary>
        public void SwitchProfile(string id)
        {
            if (id == null)
            {
                Log.Info("SwitchProfile called with null ID; ignoring.");
                return;
            }
            Log.Debug($"Switch profile {id}");
            SetupLogic.SetProfileAsync(id);
        }

        public void AbortProfileSelection() => _sessionCollectionLogic?.AbortProfileSelection();

        /// <summary>
        /// The property pattern is true only when the logic is assigned and its flag is set.
        /// </summary>
        public bool ProfileSelectionOngoing => _sessionCollectionLogic is { ProfileSelectionOngoing: true };

        public void MarkCollectiveFailoverPending() => _sessionCollectionLogic?.MarkFailoverPending();

        public bool CollectiveFailoverJustCompleted => _sessionCollectionLogic?.FailoverJustCompleted ?? false;

        public void ClearCollectiveFailoverJustCompleted() => _sessionCollectionLogic?.ClearFailoverJustCompleted();

        /// <summary>
        /// Triggered by the secure storage reload event. For example, with ConnectionStatus Idle
        /// the profiles reload now; with any other status only _profilesNeedReload is set and the
        /// reload happens on the next Logout.
        /// </summary>
        public void ReloadWebProfiles()
        {
            Log.Info("Signal received for reloading web profiles.");
            if (ConnectionStatus == Ui.ConnectionStatus.Idle)
            {
                SetupLogic.ReloadProfilesForWebAsync();
            }
            else
            {
                _profilesNeedReload = true;
            }
        }

        /// <summary>
        /// Each removal is started without being awaited, so the removals can overlap and this
        /// returns before they finish.
        /// </summary>
        public void ClearProfiles()
        {
            foreach (var profile in _sessionCollection.Profiles)
            {
                SetupLogic.RemoveProfileAsync(profile);
            }
        }

        /// <summary>
        /// Secure storage is wiped and awaited first, then the settings manager is wiped.
        /// </summary>
        public async Task WipeDataAsync()
        {
            Log.Debug("Wiping data");
            await _secureStorage.WipeAsync().ConfigureAwait(false);
            _settingsManager.Wipe();
        }

        /// <summary>
        /// The request is serialized only when debug logging is on, so the JSON is not built
        /// otherwise.
        /// </summary>
        public async Task ReadyAsync(ReadyParams readyParams)
        {
            if (Log.IsDebugEnabled)
                Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams)}'");
            Log.Trace("Received ready");

            // After the blob is loaded into secure storage, AutoSaml and NoIntroMessage are copied
            // from the settings manager into AppSettings; when the intro is suppressed, the
            // current session's portal banner is marked as already shown.
            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
            {
                Log.Info("Received storage blob from the UI.");
                await _secureStorage.SaveFromBlobAsync(readyParams.StoredSettingsBlob).ConfigureAwait(false);
                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                if (AppSettings.NoIntroMessage)
                    SessionDetailsHandler?.SessionDetails.PortalBannerShown = true;
            }

            OnReady?.Invoke();
            SendCurrentState();

            // Set after OnReady and the state signal, so handlers of those events still see the
            // previous ShouldAutoLogin value.
            ShouldAutoLogin = readyParams.AutoLogin;
        }

        /// <summary>
        /// Each of these setters changes AppSettings first and then calls UpdateSettings, which
        /// persists the flags and signals state unless running as a service.
        /// </summary>
        public void SetAutoStart(bool autoStart)
        {
            AppSettings.AutoStart = autoStart;
            UpdateSettings(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            UpdateSettings(AppSettings);
        }

        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// A null locale is logged and ignored; otherwise the language is derived from the locale.
        /// </summary>
        public void SetLocale(string locale)
        {
            if (locale == null)
            {
                Log.Info("SetLocale called with null locale; ignoring.");
                return;
            }
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Locale, os, deviceId and browser go to the system information provider, and the host is
        /// kept in AppSettings.BrowserHost.
        /// </summary>
        public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
        {
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            AppSettings.BrowserHost = host;
        }

        /// <summary>
        /// Runs when the log package handler saves logs. With an active session it first writes
        /// that session's extra info into the given temp directory, then returns the current
        /// shortcut store, or the default store when there is no action center.
        /// </summary>
        private async Task<AppShortcutStore> HandleSaveLogsAsync(string systemTempDir)
        {
            if (CurrentSessionLogic != null)
            {
                await CurrentSessionLogic.LogExtraInfoAsync(systemTempDir).ConfigureAwait(false);
            }
            return AppShortcutStore;
        }

        public Task<string> SaveLogsAsync() => _logPackageHandler.SaveLogsAsync();

        public void PortalIntroductionShown()
        {
            SessionCollectionLogic?.PortalBannerShown();
        }

        public void SendStoredSettings(string secureStorageBlob)
        {
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        public void SendToastNotification(bool success, ToastNotificationType notificationType)
        {
            OnSendToastNotification?.Invoke(success, notificationType);
        }

        public void SendUiNavigation(UiNavigationType navigationType)
        {
            OnSendUiNavigation?.Invoke(navigationType);
        }

        public void SendOsNotification(OsNotificationType notificationType)
        {
            OnSendOsNotification?.Invoke(notificationType);
        }

        /// <summary>
        /// When the settings manager runs as a service, it returns before persisting anything and
        /// before signalling state, so only the in-memory AppSettings hold the change.
        /// </summary>
        private void UpdateSettings(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");
            if (_settingsManager.IsService)
                return;

            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;

            // Turning pin caching off drops the stored PIN, but only when the selected profile
            // uses a CertificateIdentityProvider with a secure certificate.
            if (!settings.PinCaching)
                (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateIdentityProvider)?.SecureCertificate?.RemoveCertificatePin();

            SendCurrentState();
        }

        /// <summary>
        /// Raises the suspend or resume event and then signals state, so listeners see the updated
        /// Suspended value.
        /// </summary>
        private void NotifyOnSuspendOrResume()
        {
            Log.Trace("[NotifyOnSuspendOrResume]");
            OnSuspendOrResume?.Invoke();
            SendCurrentState();
        }

        /// <summary>
        /// Marks the client as updating and signals state before awaiting, so listeners can show
        /// progress. On success the error is cleared and IsClientUpdating stays true; on failure
        /// the error message is stored and IsClientUpdating is reset to false. State is signalled
        /// again either way.
        /// </summary>
        public async Task<(bool, ErrorMessage?)> StartUpdatingAsync()
        {
            AppSettings.UpdateClientData.IsClientUpdating = true;
            SendCurrentState();
            var (success, errorMessage) = await _versionUpdateLogic.StartUpdatingAsync();
            if (success)
            {
                AppSettings.UpdateClientData.HasError = false;
                AppSettings.UpdateClientData.ErrorMessage = null;
            }
            else
            {
                AppSettings.UpdateClientData.HasError = true;
                AppSettings.UpdateClientData.ErrorMessage = errorMessage?.Message;
                AppSettings.UpdateClientData.IsClientUpdating = false;
            }

            SendCurrentState();

            return (success, errorMessage);
        }

        /// <summary>
        /// Returns without signalling state when the settings or the collective identifier is null.
        /// </summary>
        public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract? profileSettings, ConfiguringCollectiveIdentifier? configuringCollectiveIdentifier, bool applyProfilesDirectly)
        {
            Log.Trace("[NotifyOnProfileConfigurationReceived]");
            if (profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
                return;
            }

            if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }

            // Applying directly also turns on auto login before the configuration is handled.
            if (applyProfilesDirectly)
            {
                ShouldAutoLogin = true;
            }


            // When handling returns true, a user action is registered that later applies the
            // configurations saved on disk; otherwise any such pending action is removed. Both
            // steps are skipped when no session collection logic is assigned.
            if (await SetupLogic.HandleProfileConfigurationAsync(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly).ConfigureAwait(false))
            {
                if (SessionCollectionLogic != null)
                    await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(async () =>
                    {
                        await SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
                    });
            }
            else if (SessionCollectionLogic != null)
                await SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);

            SendCurrentState();
        }

        /// <summary>
        /// Awaits the async subscribers of OnPendingConsumerActionsUpdatedAsync through AsyncEvent,
        /// then signals state.
        /// </summary>
        private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");

            await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
            SendCurrentState();
        }

        /// <summary>
        /// Without an instance, only the first subscriber is called, through DynamicInvoke with a
        /// null instance, so an exception from it arrives wrapped in TargetInvocationException.
        /// With an instance, every subscriber receives the link.
        /// </summary>
        private void NotifyOnSendSamlLink(string url, Guid? instance)
        {
            Log.Trace("[NotifyOnSendSamlLink]");
            if (!instance.HasValue)
                OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
            else
                OnSendSamlLink?.Invoke(url, instance);
        }

        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace("[NotifyOnSendWeblink]");
            OnSendWeblink?.Invoke(url);
        }

        /// <summary>
        /// Forwards the launch info and the optional instance to every subscriber unchanged.
        /// </summary>
        private void NotifyOnSendRemoteSession(RemoteSessionLaunchInfo info, Guid? instance)
        {
            Log.Trace("[NotifyOnSendRemoteSession]");
            OnSendRemoteSession?.Invoke(info, instance);
        }
    }
}
