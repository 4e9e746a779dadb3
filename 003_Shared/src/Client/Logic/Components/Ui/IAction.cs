/*
 * Declares the action states, a set of callback delegates used around the UI, and the IAction
 * contract. An action is activated and deactivated, waits for user input, and is submitted,
 * cancelled or finished. It raises events on state updates, user input and cancellation. It can
 * carry an error message and a logout error message, plus an optional group-id filter.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public enum ActionState
{
    WaitingForUserInput,
    UserInputReceived,
    Cancelled,
    Done,
    COMPLETED,
    FAILED
}

public delegate void OnStateChangeDelegate(ActionState state);
public delegate void ReadyDelegate();
public delegate void CleanUpStateDelegate();
public delegate bool RefreshSelectedProfileDelegate();
public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage? errorMessage);
public delegate void MessageOfTheDayConfirmedDelegate(string collective, string message);
public delegate void SendCurrentStateDelegate();
/// <summary>
/// The only delegate here that returns a Task; its live-app instance Guid may be null.
/// </summary>
public delegate Task AppTriggeredDelegate(string id, Guid? liveAppInstance);
public delegate void AppCancelledDelegate(string id);
public delegate void SendToastNotificationDelegate(bool success, ToastNotificationType notificationType);
public delegate void SendOsNotificationDelegate(OsNotificationType notificationType);
public delegate void SendUiNavigationDelegate(UiNavigationType navigationType);
public delegate void SendStoredSettingsDelegate(string blob);
public delegate void ShutdownDelegate();
public delegate void SuspendOrResumeDelegate();

public interface IAction
{
    event System.Action OnStateUpdated;
    event Func<Task> OnUserInputAsync;
    event Func<Task> OnCancelAsync;

    ActionState State { get; }
    ErrorMessage? ErrorMessage { get; set; }
    ErrorMessage? LogoutErrorMessage { get; set; }
    Task ActivateAsync();
    Task DeactivateAsync();
    Task SubmitAsync();
    Task CancelAsync();
    Task FinishAsync();
    Task WaitForUserInputAsync();
    void RemoveErrorMessage();

    // if populated, only actions that exist in this list will be present on for this device
    public List<string>? GroupIds { get; set; }
}
