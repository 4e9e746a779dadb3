/*
 * Keeps one current session out of a set of per-profile session logics held in a shared
 * SessionCollection. Each processing tick it applies queued removals, additions and selections,
 * then runs the idle logic and the current session. A switch suspends a logged-in current session
 * and picks a session from the target profile's group; AbortProfileSelection can cancel that pick.
 * It then raises state, navigation, toast and OS events based on how the group weights changed. A
 * failover marked by MarkFailoverPending is used up by the next switch.
 */
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;
using Action = System.Action;

namespace Shared.Client.Logic.Components.Session;

public class SessionCollectionLogic(
    SessionLogicFactory sessionLogicFactory,
    SessionCollection sessionCollection,
    IClientIdleLogic idleLogic
    ) : IAsyncDisposable
{
    public event Action? OnSendCurrentState;
    public event FinishProfileSwitchDelegate? OnFinishProfileSwitch;
    public event Action<string>? OnProfileSelected;
    public event Action<bool, ToastNotificationType>? OnSendToastNotification;
    public event Action<UiNavigationType>? OnSendUiNavigation;
    public event Action<OsNotificationType>? OnSendOsNotification;

    /// <summary>
    /// Both forward to sessionCollection, so any change made here is seen by every other holder of
    /// the same collection.
    /// </summary>
    private List<ISessionLogic> SessionLogics => sessionCollection.SessionLogics;
    private ISessionLogic? CurrentSessionLogic { get => sessionCollection.CurrentSessionLogic; set => sessionCollection.CurrentSessionLogic = value; }

    /// <summary>
    /// Set by MarkFailoverPending and reset at the end of every switch, whether or not the profile
    /// changed; _failoverJustCompleted stays true until ClearFailoverJustCompleted is called.
    /// </summary>
    private bool _failoverPending;
    private bool _failoverJustCompleted;

    public void MarkFailoverPending()
    {
        _failoverPending = true;
    }

    public bool FailoverJustCompleted => _failoverJustCompleted;

    public void ClearFailoverJustCompleted()
    {
        _failoverJustCompleted = false;
    }

    /// <summary>
    /// Non-null only while ProcessSwitchSessionAsync is selecting a session, because the finally
    /// block disposes and nulls it; AbortProfileSelection at any other time does nothing.
    /// </summary>
    private CancellationTokenSource? _profileSelectionCts;

    public void AbortProfileSelection()
    {
        _profileSelectionCts?.Cancel();
    }

    /// <summary>
    /// True while a selection token exists and is not cancelled, or while selections are still
    /// queued; after AbortProfileSelection it is false unless more selections wait.
    /// </summary>
    public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false || sessionCollection.HasQueuedSessionSelections();

    public bool IsFallbackSession()
    {
        // Only a weight of exactly 0 counts; a null session, profile or grouping gives null == 0,
        // which is false.
        return CurrentSessionLogic?.Profile?.Grouping?.Weight == 0;
    }

    /// <summary>
    /// Read by ManualTriggerCheck and reset to false at the end of every switch, so it covers a
    /// single switch.
    /// </summary>
    public bool IsManuallyTriggeredFallback { get; set; }

    /// <summary>
    /// Earliest UnavailableAt among the session logics stored for the current profile, or
    /// DateTimeOffset.MinValue when there is no current profile or no entry for it.
    /// </summary>
    public DateTimeOffset GetFirstUnavailableAtAtInGroup()
    {
        Profile? currentProfile = CurrentSessionLogic?.Profile;
        if (currentProfile == null || !sessionCollection.TryGetSessionLogics(currentProfile, out List<ISessionLogic>? sessionLogics))
        {
            return DateTimeOffset.MinValue;
        }

        return sessionLogics.Min(s => s.UnavailableAt);
    }

    public async Task<bool> ProcessAsync(Time currentTime)
    {
        // Removals run first so that removing the current session queues a replacement selection,
        // which the selection loop below handles in this same tick; additions run before
        // selections so a selected profile usually already has a session.
        while (sessionCollection.TryDequeueSessionRemoval(out ISessionLogic? removalSessionLogic) && removalSessionLogic != null)
        {
            await RemoveSessionAsync(removalSessionLogic).ConfigureAwait(false);
        }

        while (sessionCollection.TryDequeueSessionAddition(out Profile? additionProfile) && additionProfile != null)
        {
            await CreateSessionLogicAsync(additionProfile);
        }

        while (sessionCollection.TryDequeueSessionSelection(out Profile? selectionProfile) && selectionProfile != null)
        {
            await ProcessSwitchSessionAsync(currentTime, selectionProfile);
        }

        // If the queues left nothing selected, the highest prioritized profile is switched to.
        if (CurrentSessionLogic == null)
        {
            Profile? highestPrioritizedProfile = sessionCollection.GetFirstPrioritizedProfile();
            if (highestPrioritizedProfile != null)
            {
                Log.Info($"No current session logic, selecting the highest prioritized profile.");
                await ProcessSwitchSessionAsync(currentTime, highestPrioritizedProfile);
            }
        }

        // Still null means there are no profiles, so idle and session processing are skipped and
        // false is returned.
        if (CurrentSessionLogic == null)
        {
            return false;
        }

        // The idle logic is given every session logic, not only the current one.
        await idleLogic.ProcessAsync(currentTime, SessionLogics);

        await CurrentSessionLogic.ProcessAsync(currentTime);

        return true;
    }

    private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
    {
        Log.Info($"Switching to {profile.ToLogString()}");

        // A fresh token source per switch lets AbortProfileSelection cancel the
        // SelectSessionLogicAsync call below.
        _profileSelectionCts = new();

        OnSendCurrentState?.Invoke();

        // Captured before CurrentSessionLogic is replaced; the finally block uses them to detect a
        // profile change and to choose notifications.
        Profile? previousProfile = CurrentSessionLogic?.Profile;
        ISessionLogic? lastSessionLogic = CurrentSessionLogic;

        // This is what ensures that this class only works with one suspended session at a time. If you suspend
        // an inactive session, then that session will fully disconnect, and it's now inactive.
        if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
        {
            Log.Info($"Suspending the previous {CurrentSessionLogic.Profile?.ToLogString()}");
            await CurrentSessionLogic.SuspendAsync();

            await CurrentSessionLogic.ProcessAsync(currentTime); // Let the PCS logic disconnect respectively
        }

        // The profile's existing group sessions, or a list with one newly created session.
        List<ISessionLogic> sessionLogics = await FindOrCreateSessionLogicsAsync(profile);

        try
        {
            CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(currentTime.ToDateTimeOffset(), _profileSelectionCts.Token);
        }
        catch (OperationCanceledException)
        {
            // On cancel, CurrentSessionLogic still holds the previous (possibly suspended)
            // session; only when there was none is a session picked at random by weight.
            Log.Info($"Profile selection was aborted by user. Keeping the previous profile.");
            if (CurrentSessionLogic == null)
            {
                Log.Info("No previous profile. Selecting profile in group.");
                CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
            }

            CurrentSessionLogic?.ActionCenter.ResetLoginActionProcessing();
        }
        finally
        {
            _profileSelectionCts.Dispose();
            _profileSelectionCts = null;

            // Runs after a successful selection and after a cancel alike.
            if (CurrentSessionLogic?.Profile?.ExtractedId != null)
            {
                OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
            }

            // Compared by ExtractedId, so profile "A" before and "B" after gives true, while two
            // sessions with the same ExtractedId count as no change.
            bool profileChanged = CurrentSessionLogic?.Profile?.ExtractedId != lastSessionLogic?.Profile?.ExtractedId;
            if (profileChanged)
            {
                // A login error is cleared only when the profile changed and the error is not a
                // license-expired one; a null current session yields null, not false, and skips
                // it.
                if (CurrentSessionLogic?.IsLicenseExpiredErrorMessage() == false)
                {
                    CurrentSessionLogic?.ClearLoginErrorMessage();
                }
            }

            // A failover counts as completed only if one was pending and the switch reached a
            // different profile; the previous session's login action processing is then reset.
            if (_failoverPending && profileChanged && CurrentSessionLogic != null)
            {
                _failoverJustCompleted = true;
                lastSessionLogic?.ActionCenter.ResetLoginActionProcessing();
            }

            _failoverPending = false;

            CurrentSessionLogic?.ResetAllSitesDownTimeStamp();
            OnFinishProfileSwitch?.Invoke();

            OnSendCurrentState?.Invoke();
            // Both checks receive the profile from before suspension and selection; the manual
            // flag is cleared after them.
            OnConnectionLost(previousProfile);
            ManualTriggerCheck(previousProfile);
            IsManuallyTriggeredFallback = false;
        }

        // A cancel that kept the suspended previous session resumes it here; the same holds when
        // the selection returned that suspended session.
        if (CurrentSessionLogic?.IsSuspended ?? false)
        {
            Log.Info($"Resuming {CurrentSessionLogic.Profile?.ToLogString()}.");
            CurrentSessionLogic.Resume();
        }

        Log.Info($"Switched to {CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]"}.");
    }

    /// <summary>
    /// Reports a lost connection only for a move inside one group from a weighted profile to a
    /// weight-0 one while the new session is not logged in. Example: previous weight 2, current
    /// weight 0, same GroupId, not logged in, no auto-login running: navigation and OS notification
    /// are both sent.
    /// </summary>
    private void OnConnectionLost(Profile? prevProfile)
    {
        Profile? currProfile = CurrentSessionLogic?.Profile;
        if (currProfile == null || currProfile.Grouping == null || prevProfile?.Grouping == null)
        {
            return;
        }

        if (prevProfile.ExtractedId == currProfile.ExtractedId)
        {
            return;
        }

        if (prevProfile.Grouping.GroupId != currProfile.Grouping.GroupId)
        {
            return;
        }

        if (currProfile.Grouping.Weight > 0)
        {
            return;
        }

        if (prevProfile.Grouping.Weight <= 0)
        {
            return;
        }

        if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
        {
            return;
        }

        // AutoLoginOngoing = true means a new session already discovered the state Connected and is handling the auto-login, so no
        // user confirmation is needed.
        ILoginAction? loginAction = CurrentSessionLogic?.ActionCenter.GetPendingConsumerActions()?.FindFirstLoginAction();
        if (loginAction is AuthenticationLoginAction { AutoLoginOngoing: true })
        {
            return;
        }

        OnSendUiNavigation?.Invoke(UiNavigationType.ConnectionLost);
        OnSendOsNotification?.Invoke(OsNotificationType.ConnectionLost);
    }

    /// <summary>
    /// Only acts for a manually triggered fallback. Previous weight 0 to current weight 1 gives a
    /// success toast, whose type depends on login. Weight 0 to 0 gives a failure toast. Other
    /// cases, such as 1 to 0, send nothing. A null weight makes the comparisons false.
    /// </summary>
    private void ManualTriggerCheck(Profile? prevProfile)
    {
        if (!IsManuallyTriggeredFallback)
        {
            return;
        }

        if (CurrentSessionLogic?.Profile?.ExtractedId == null || prevProfile == null)
        {
            return;
        }

        uint? currGroup = CurrentSessionLogic.Profile.Grouping?.Weight;
        uint? prevGroup = prevProfile.Grouping?.Weight;
        if (CurrentSessionLogic.Profile.ExtractedId == prevProfile.ExtractedId && currGroup > 0)
        {
            return;
        }

        if (prevGroup == 0 && currGroup > 0)
        {
            // Fallback has been successfully triggered
            OnSendToastNotification?.Invoke(
                true,
                CurrentSessionLogic.ConnectionStatus.IsLoggedIn()
                    ? ToastNotificationType.FallbackHasBeenTriggered
                    : ToastNotificationType.FallbackHasBeenTriggeredLoginRequired);
            return;
        }

        if (currGroup == 0 && prevGroup == 0)
        {
            OnSendToastNotification?.Invoke(
                false,
                ToastNotificationType.ProfileSwitchFailed);
            return;
        }
    }

    /// <summary>
    /// When no session exists yet, a single-element list holding the created session is returned.
    /// </summary>
    private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
    {
        if (!sessionCollection.TryGetSessionLogics(profile, out List<ISessionLogic>? foundLogics))
        {
            ISessionLogic? logic = await CreateSessionLogicAsync(profile);
            if (logic != null)
            {
                foundLogics = [logic];
            }
        }

        return foundLogics!;
    }

    /// <summary>
    /// Keeps at most one session per profile and ignores sessions without a profile.
    /// </summary>
    private void AddSessionLogic(ISessionLogic sessionLogic)
    {
        if (sessionLogic.Profile == null || sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
        {
            return;
        }

        SessionLogics.Add(sessionLogic);
    }

    private async Task<ISessionLogic?> CreateSessionLogicAsync(Profile profile)
    {
        // An existing session is returned instead of creating a duplicate.
        if (sessionCollection.TryGetSessionLogic(profile, out ISessionLogic? sessionLogic))
        {
            Log.Warn($"Session for {profile.ToLogString()} already exists ");
            return sessionLogic;
        }

        Log.Info($"Creating session for {profile.ToLogString()}.");
        SessionLogic newSessionLogic = await sessionLogicFactory.CreateAsync(profile);
        AddSessionLogic(newSessionLogic);
        return newSessionLogic;
    }

    private async Task RemoveSessionAsync(ISessionLogic session)
    {
        Log.Info($"Removing session {session.Profile?.ToLogString()}.");
        if (!SessionLogics.Remove(session))
        {
            Log.Info($"Could not find the session.");
            return;
        }

        // When the current session is removed, it is cleared and the highest prioritized profile,
        // given the removed one, is queued. ProcessAsync selects it in the same tick.
        if (session == CurrentSessionLogic)
        {
            CurrentSessionLogic = null;
            sessionCollection.QueueSessionSelection(sessionCollection.GetFirstPrioritizedProfile(session.Profile!));
        }

        // Disposed only after it has left the list and stopped being current.
        await session.DisposeAsync().ConfigureAwait(false);

        OnSendCurrentState?.Invoke();
    }

    public async Task SuspendAsync()
    {
        if (CurrentSessionLogic != null)
        {
            await CurrentSessionLogic.SuspendAsync();
        }
    }

    public void Resume()
    {
        CurrentSessionLogic?.Resume();
    }

    /// <summary>
    /// Logs out each logged-in session stored for the current profile; OnFinishProfileSwitch is
    /// raised on every exit path.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage? errorMessage)
    {
        if (CurrentSessionLogic?.Profile == null)
        {
            Log.Warn($"No session logics found for the current profile.");
            OnFinishProfileSwitch?.Invoke();
            return;
        }

        if (CurrentSessionLogic?.Profile == null)
        {
            Log.Warn($"No session logics profile found.");
            OnFinishProfileSwitch?.Invoke();
            return;
        }

        if (!sessionCollection.TryGetSessionLogics(CurrentSessionLogic.Profile, out List<ISessionLogic>? sessionLogics))
        {
            Log.Warn($"No session logics found for the current profile.");
            OnFinishProfileSwitch?.Invoke();
            return;
        }

        foreach (ISessionLogic session in sessionLogics)
        {
            if (session.ConnectionStatus.IsLoggedIn())
            {
                session.Logout(removeCredentials, errorMessage);
            }
        }

        OnFinishProfileSwitch?.Invoke();
    }

    public void PortalBannerShown()
    {
        CurrentSessionLogic?.PortalBannerShown();
    }

    public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
    {
        // Without a current session this completes without calling applyProfileConfiguration.
        await (CurrentSessionLogic?.HandleProfileConfigurationChangedAsync(applyProfileConfiguration) ?? Task.CompletedTask);
    }

    public async Task RemoveProfileConfigurationUserActionAsync()
    {
        if (CurrentSessionLogic != null)
        {
            await CurrentSessionLogic.AbortPendingUserActionsAsync(typeof(ProfileConfigurationUpdateAction)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Disposal of all sessions is left to the collection.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
    }
}
