using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Raised when the list of pending actions changes.
/// </summary>
public delegate void PendingConsumerActionsUpdatedDelegate(); //actions require some input, either for authentication or endpoint registration
/// <summary>
/// A SAML link to open, tied to a live app instance when one is given.
/// </summary>
public delegate void SamlLinkDelegate(string url, Guid? instance);
public delegate void WeblinkActivatedDelegate(string url);
/// <summary>
/// Raised to start a remote session from the launch info.
/// </summary>
public delegate void RemoteSessionActivatedDelegate(RemoteSessionLaunchInfo info, Guid? liveAppInstance);

/// <summary>
/// The part of the action center that the UI uses.
/// </summary>
public interface IActionCenterConsumer
{
    AppShortcutStore? AppShortcutStore { get; }
    event Func<Task> OnPendingConsumerActionsUpdatedAsync;
    event SamlLinkDelegate OnSendSamlLink;
    event WeblinkActivatedDelegate OnSendWeblink;
    event RemoteSessionActivatedDelegate OnSendRemoteSession;
    event SendCurrentStateDelegate OnSendCurrentState;

    /// <summary>
    /// Actions still waiting for input from the user.
    /// </summary>
    List<IAction> GetPendingConsumerActions();
    /// <summary>
    /// Null when no user action has the id.
    /// </summary>
    IUserAction? GetUserActionFromId(string id);
}

/// <summary>
/// Extended interface of <see cref="IActionCenterConsumer"/> for the logic and session.
/// </summary>
public interface IActionCenterSession : IActionCenterConsumer
{ 
    /// <summary>
    /// The live app instance may be null when there is none.
    /// </summary>
    void AppTriggered(string id, Guid? liveAppInstance);

    Task AppCancelledAsync(string id);

    Task ActivateActionAsync(string id);

    Task DeactivateActionAsync(string id);

    void SendCurrentState();

    void SendSamlLink(string url, Guid? liveAppInstance);

    void SendWeblink(string url);

    /// <summary>
    /// Cancels an auto-login that is in progress.
    /// </summary>
    Task CancelAutoLoginAsync();

    /// <summary>
    /// Clears the processing flag of the login action so it can run again.
    /// </summary>
    void ResetLoginActionProcessing();
    /// <summary>
    /// hideMessage stops the confirmed message from being shown again.
    /// </summary>
    Task ConfirmMessageOfTheDayAsync(string contractId, bool hideMessage);
}

/// <summary>
/// Full action center: consumer and session sides, plus app launching.
/// </summary>
public interface IActionCenter : IActionCenterSession, IActionCenterConsumer, IAppLauncher
{
    /// <summary>
    /// Settable here but read-only in IActionCenterConsumer.
    /// </summary>
    new AppShortcutStore? AppShortcutStore { get; set; }
    /// <summary>
    /// Fired when an application has been triggered by the remedy (Empower app)
    /// </summary>
    event AppTriggeredDelegate OnAppTriggered;

    /// <summary>
    /// Fired when an application has been cancelled by the user within the app itself
    /// </summary>
    event AppCancelledDelegate OnAppCancelled;

    /// <summary>
    /// Fired when an app shortcut has been launched
    /// </summary>
    event Func<string, string, bool, Task> OnAppShortcutLaunchedAsync;

    /// <summary>
    /// Fired when the auto-login is cancelled (via tray icon)
    /// </summary>
    event Func<Task> OnAutoLoginCancelledAsync;
    event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

    /// <summary>
    /// Cleans up all actions held by the action center.
    /// </summary>
    Task CleanUpAsync();

    /// <summary>
    /// silent removes the request without notifying.
    /// </summary>
    Task RemoveRequestAsync(IAction action, bool silent = false);
    /// <summary>
    /// Asks the user again for input on the action.
    /// </summary>
    Task RequestNewInputAsync(IAction action);
}
