/*
 * Keeps the list of pending actions that consumers must answer, and passes UI events on to
 * listeners. Actions come in through RequestNewInputAsync, which adds them unless they are already
 * present, waits for user input and then raises OnPendingConsumerActionsUpdatedAsync. Activation,
 * deactivation, cancellation and message-of-the-day confirmation find a user action by id.
 * RemoveRequestAsync drops an action together with every action that shares one of its group ids,
 * then finishes it. Assigning AppShortcutStore, and several removals, call SendCurrentState so
 * listeners can resend the whole state. CleanUpAsync stops OTP background tasks before it clears
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui;

public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
{
    /// <summary>
    /// Order matters here: lookups by id return the first match, and GetPendingConsumerActions
    /// hands out a copy, so callers can't change this list.
    /// </summary>
    private readonly List<IAction> _actions = [];
    private readonly IShortcutHandler _shortcutHandler;
    /// <summary>
    /// Starts with a fresh instance so Clear and the getter work before any store is assigned.
    /// </summary>
    private AppShortcutStore _appShortcutStore = new();

    public event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;
    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;

    public event AppTriggeredDelegate? OnAppTriggered;
    public event AppCancelledDelegate? OnAppCancelled;
    public event WeblinkActivatedDelegate? OnSendWeblink;
    public event RemoteSessionActivatedDelegate? OnSendRemoteSession;
    public event SamlLinkDelegate? OnSendSamlLink;
    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event Func<Task>? OnAutoLoginCancelledAsync;
    public event MessageOfTheDayConfirmedDelegate? OnMessageOfTheDayConfirmed;
    public AppShortcutStore AppShortcutStore
    {
        get => _appShortcutStore;
        set
        {
            _appShortcutStore = value;
            SendCurrentState();
        }
    }

    public ActionCenter(IShortcutHandler shortcutHandler)
    {
        _shortcutHandler = shortcutHandler;
        // Weblinks that the shortcut handler activates are forwarded through OnSendWeblink.
        _shortcutHandler.WeblinkActivated += SendWeblink;
    }

    public async Task CleanUpAsync()
    {
        // Stop any running OTP provider background tasks
        foreach (var action in _actions.ToList())
        {
            if (action is OtpAction otpAction)
                await otpAction.StopTaskAsync().ConfigureAwait(false);
        }
        _actions.Clear();
        _appShortcutStore?.Clear();
        // Notifies after clearing, so consumers fetch an empty list.
        await NotifyOnPendingConsumerActionsUpdatedAsync().ConfigureAwait(false);
    }

    public async Task LaunchAsync(string uri, string source)
    {
        Log.Info($"Launching App with URL '{uri}'");
        var handled = await _shortcutHandler.HandleUrlAsync(uri).ConfigureAwait(false);
        // The handled flag tells listeners whether the shortcut handler accepted the URL.
        await AsyncEvent.InvokeAsync(OnAppShortcutLaunchedAsync, uri, source, handled).ConfigureAwait(false);
    }

    public Task LaunchRemoteSessionAsync(RemoteSessionLaunchInfo info, Guid? liveAppInstance)
    {
        Log.Info($"Launching remote session for shortcut '{info?.Id}'.");
        // info may be null, as the logging allows, and it is passed to handlers unchanged.
        OnSendRemoteSession?.Invoke(info!, liveAppInstance);
        return Task.CompletedTask;
    }

    public void AppTriggered(string id, Guid? liveAppInstance)
    {
        OnAppTriggered?.Invoke(id, liveAppInstance);
    }

    public async Task AppCancelledAsync(string id)
    {
        // Raised even when no user action has this id. Only a matching action is deactivated, and
        // it is removed only if Dismissable.
        OnAppCancelled?.Invoke(id);
        var action = GetUserActionFromId(id);
        if (action is null)
            return;

        await action.DeactivateAsync().ConfigureAwait(false);
        if (action.Dismissable)
            await RemoveRequestAsync(action).ConfigureAwait(false);
        SendCurrentState();
    }

    public void SendWeblink(string url)
    {
        OnSendWeblink?.Invoke(url);
    }
    
    public void SendSamlLink(string url, Guid? liveAppInstance)
    {
        OnSendSamlLink?.Invoke(url, liveAppInstance);
    }

    public async Task ActivateActionAsync(string id)
    {
        var action = GetUserActionFromId(id);
        if (action is null)
        {
            Log.Debug($"Nothing to activate '{id}'.");
            return;
        }
        await action.ActivateAsync().ConfigureAwait(false);
    }

    public async Task DeactivateActionAsync(string id)
    {
        var userAction = GetUserActionFromId(id);
        if (userAction is null)
        {
            Log.Debug($"Nothing to deactivate '{id}'.");
            return;
        }
        await userAction.DeactivateAsync().ConfigureAwait(false);
        // Only actions flagged NotSupported leave the list after deactivation. The others stay
        // pending.
        if (userAction.NotSupported)
            await RemoveRequestAsync(userAction).ConfigureAwait(false);
        SendCurrentState();
    }

    public IUserAction? GetUserActionFromId(string id)
    {
        // Actions that are not IUserAction can never be found by id.
        return _actions.OfType<IUserAction>()
            .FirstOrDefault(ua => ua.Id == id);
    }

    public List<IAction> GetPendingConsumerActions()
    {
        Log.Trace("Retrieve pending consumer actions");
        return _actions.ToList();
    }

    public async Task RequestNewInputAsync(IAction action)
    {
        // If the action already exists, it is not added again. AddAction can also merge group ids
        // into an existing entry instead of adding one.
        if (!ActionAlreadyExist(action))
            AddAction(action);
        Log.Debug($"Request new input for '{action.PrintClassName()}'");
        // The update event fires only once WaitForUserInputAsync has completed.
        await action.WaitForUserInputAsync().ConfigureAwait(false);
        await NotifyActionUpdatedAsync(action).ConfigureAwait(false);
    }

    public async Task RemoveRequestAsync(IAction action, bool silent = false)
    {
        if (Log.IsDebugEnabled)
            Log.Debug(
                $"RemoveRequest '{action.PrintClassName()}' {(silent ? "silently" : "")}");

        if (ActionAlreadyExist(action) == false)
        {
            Log.Debug("Action could not be found");
            return;
        }

        try
        {
            var actionsToRemove = new List<IAction>();
            // Example: the action has groups [1,2] and the list holds X[1], Y[2,3] and Z[4]. X and
            // Y are removed along with the action, and Z stays. An action with no group ids
            // removes only itself.
            foreach (var groupId in action.GroupIds)
            {
                actionsToRemove.AddRange(_actions.Where(a => a.GroupIds.Contains(groupId)).Distinct());
            }

            foreach (var actionToRemove in actionsToRemove)
                _actions.Remove(actionToRemove);
            _actions.Remove(action);
        }
        catch (ArgumentOutOfRangeException)
        {
            Log.Warn("Action already removed.");
            return;
        }

        // FinishAsync runs after removal in every case. The silent flag skips only the
        // notification.
        await action.FinishAsync().ConfigureAwait(false);
        if (!silent)
            await NotifyActionUpdatedAsync(action).ConfigureAwait(false);
    }

    private void AddAction(IAction action)
    {
        // if this action is already contained on the list, add its group Ids
        if (action is IUserAction userAction && userAction.GroupIds.Count > 0)
        {
            var existingAction = GetUserActionFromId(userAction.Id);
            if (existingAction is not null)
            {
                userAction.GroupIds.ForEach(e =>
                {
                    if (!existingAction.GroupIds.Contains(e))
                        existingAction.GroupIds.Add(e);
                });
                return;
            }
        }

        _actions.Add(action);
    }

    private bool ActionAlreadyExist(IAction action)
    {
        // Ungrouped actions are matched with Contains. A grouped action also needs its GroupIds to
        // be Equal to those of the found entry.
        if (action.GroupIds.Count == 0)
            return _actions.Contains(action);

        var existingAction = _actions.Find(a => a.Equals(action));

        return existingAction != null && action.GroupIds.Equals(existingAction.GroupIds);
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public async Task CancelAutoLoginAsync()
    {
        foreach (var action in _actions.ToList())
        {
            // Clears the auto-login and processing flags on each authentication login action, then
            // raises OnAutoLoginCancelledAsync.
            if (action is not AuthenticationLoginAction authenticationLoginAction)
                continue;
            authenticationLoginAction.AutoLoginOngoing = false;
            authenticationLoginAction.Processing = false;
        }
        await AsyncEvent.InvokeAsync(OnAutoLoginCancelledAsync).ConfigureAwait(false);
    }

    public void ResetLoginActionProcessing()
    {
        foreach (var action in _actions.ToList())
        {
            if (action is not LoginAction loginAction)
                continue;
            // Assigns only when the flag is true, so actions that are already idle get no
            // assignment.
            if (loginAction.Processing)
                loginAction.Processing = false;
        }
    }

    public async Task ConfirmMessageOfTheDayAsync(string id, bool hideMessage)
    {
        if (GetUserActionFromId(id) is MessageOfTheDayAction action)
        {
            // Removes the message first. The confirmation event fires afterwards, and only when
            // hideMessage is set.
            await RemoveRequestAsync(action).ConfigureAwait(false);
            if (hideMessage)
                OnMessageOfTheDayConfirmed?.Invoke(action.Collective, action.Message);
        }
    }

    private async Task NotifyActionUpdatedAsync(IAction? action)
    {
        // A null action causes no notification.
        if (action != null)
        {
            await NotifyOnPendingConsumerActionsUpdatedAsync().ConfigureAwait(false);
        }
    }

    private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
        await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
    }
}
