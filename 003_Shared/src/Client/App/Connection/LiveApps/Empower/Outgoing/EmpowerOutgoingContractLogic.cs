/*
 * Bridges the status provider's events to a single UI connection. The constructor subscribes eight
 * handlers and Dispose removes the same eight, so an instance must be disposed when its connection
 * ends, or the status provider keeps invoking it. Each handler wraps its arguments in an outgoing
 * contract and passes it to the sender. The state handler rebuilds the whole model from the status
 * provider on every call. SAML links and remote sessions pass through an instance check first;
 * weblinks, toasts, navigation and OS notifications do not.
 */
using System.Text.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

/// <summary>
/// Pushes the status provider's events to one UI connection: the model on every state change, and
/// settings, links, remote sessions, toasts, navigation and OS notifications as they occur. Links
/// and remote sessions aimed at another UI instance are not sent.
/// </summary>
public class EmpowerOutgoingContractLogic : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerContractSender _sender;
    /// <summary>
    /// Id of the UI this instance serves, compared with the target carried by SAML links and remote
    /// sessions.
    /// </summary>
    private readonly Guid _liveAppInstance;
    /// <summary>
    /// Created once per connection from the setup read at construction, and reused for every model
    /// push.
    /// </summary>
    private readonly ViewContractParser _viewContractParser;

    public EmpowerOutgoingContractLogic(StatusProvider statusProvider, EmpowerContractSender sender, Guid liveAppInstance)
    {
        _statusProvider = statusProvider;
        _sender = sender;
        _liveAppInstance = liveAppInstance;
        _viewContractParser = new ViewContractParser(statusProvider.AppSettings.Setup);

        // All fields are assigned before subscribing, so a handler fired right away finds them
        // set.
        _statusProvider.OnSendCurrentState += SendCurrentState;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnSendToastNotification += SendToastNotification;
        _statusProvider.OnSendUiNavigation += SendUiNavigation;
        _statusProvider.OnSendOsNotification += SendOsNotification;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendSamlLink += SendSamlLink;
        _statusProvider.OnSendRemoteSession += SendRemoteSession;
    }

    public void Dispose()
    {
        // Removes exactly the handlers added in the constructor, one for one.
        _statusProvider.OnSendCurrentState -= SendCurrentState;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnSendToastNotification -= SendToastNotification;
        _statusProvider.OnSendUiNavigation -= SendUiNavigation;
        _statusProvider.OnSendOsNotification -= SendOsNotification;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
        _statusProvider.OnSendRemoteSession -= SendRemoteSession;
    }

    /// <summary>
    /// Setup data shared by every view: profiles, selection and loading state.
    /// </summary>
    public static SetupContract CreateSetupContract(Setup setup, ModelData model)
    {
        // Profile fields come from setup, while the selection-ongoing and failover flags come from
        // the model. ToList gives the contract its own list of profiles.
        return new SetupContract
        {
            Created = setup.Created,
            Loading = setup.SetupIsLoading,
            UserApproval = setup.UserApproval,
            ErrorMessage = setup.ErrorMessage,
            Profiles = setup.ProfileContracts.ToList(),
            SelectedProfile = setup.SelectedProfile?.CreateOutgoingContract(),
            ProfileSelectionOngoing = model.ProfileSelectionOngoing,
            CollectiveFailoverJustCompleted = model.CollectiveFailoverJustCompleted,
            AreScriptsDisabled = setup.AreScriptsDisabled
        };
    }

    private void SendCurrentState()
    {
        // Handler for OnSendCurrentState. Each call sends the full model, not a difference from
        // the last one.
        _sender.SendSetModel(CreateSetModelContract());
    }

    private SetModelContract CreateSetModelContract()
    {
        // Pending actions are read once and used both for the user-action list and for finding the
        // first login action, so both parts of the view data rest on the same snapshot.
        var pendingActions = _statusProvider.GetPendingConsumerActions();
        var sessionDetailsHandler = _statusProvider.SessionDetailsHandler;
        var model = new ModelData(_statusProvider)
        {
            View = _statusProvider.GetView(),
            SessionDetails = sessionDetailsHandler.SessionDetails,
            UserActions = pendingActions.GetUserActions(),
            Sites = sessionDetailsHandler.Sites,
            SiteEntitlements = sessionDetailsHandler.SiteEntitlements,
            AppShortcuts = _statusProvider.AppShortcutStore.GetShortcuts().ToList()
        };

        var settings = model.AppSettings;
        // View is the enum name in camel case, so a name such as SetupView becomes setupView.
        // LastProfileSwitch becomes a new contract only when settings hold one, otherwise null.
        return new SetModelContract
        {
            View = JsonNamingPolicy.CamelCase.ConvertName(model.View.ToString()),
            ViewData = _viewContractParser.GetViewData(pendingActions.FindFirstLoginAction(), model),
            AppSettings = new AppSettingsDataContract
            {
                AutoStart = settings.AutoStart,
                AutoSaml = settings.AutoSaml,
                PinCaching = settings.PinCaching,
                IsMultiUser = settings.IsMultiUser,
                NoIntroMessage = settings.NoIntroMessage,
                ClientType = settings.ClientType.ToString(),
                UpdateClientData = settings.UpdateClientData,
                LastProfileSwitch = settings.LastProfileSwitch is { } lastSwitch
                    ? new SwitchingProfileInformationContract { SwitchingStatus = lastSwitch.SwitchingStatus, Timestamp = lastSwitch.Timestamp }
                    : null
            },
            ControllerSettings = UiControllerSettingsContract.FromControllerSettings(model.ClientSettings),
            HelpUrl = model.HelpUrl,
            SessionDetails = model.SessionDetails
        };
    }

    private void SendStoredSettings(string blob)
    {
        // The blob is forwarded unchanged as SecureStorage; nothing here parses it.
        _sender.SendStoredSettings(new StoredSettingsContract { SecureStorage = blob });
    }

    private void SendToastNotification(bool success, ToastNotificationType notificationType)
    {
        _sender.SendToastNotification(new ToastNotificationContract { Success = success, NotificationType = notificationType });
    }

    private void SendUiNavigation(UiNavigationType navigationType)
    {
        _sender.SendUiNavigation(new UiNavigationContract { NavigationType = navigationType });
    }

    private void SendOsNotification(OsNotificationType notificationType)
    {
        _sender.SendOsNotification(new OsNotificationContract { NotificationType = notificationType });
    }

    private void SendWeblink(string url)
    {
        // Weblinks carry no target instance and skip the instance check, so every subscribed
        // instance of this class sends them.
        _sender.SendWeblink(new WeblinkContract { Url = url });
    }

    private void SendSamlLink(string url, Guid? instance)
    {
        if (!IsForThisInstance(instance))
        {
            return;
        }

        // The instance id is copied in as received, so a link meant for any UI goes out with a
        // null LiveAppInstance.
        _sender.SendSamlLink(new WeblinkContract { Url = url, LiveAppInstance = instance });
    }

    private void SendRemoteSession(RemoteSessionLaunchInfo info, Guid? liveAppInstance)
    {
        if (!IsForThisInstance(liveAppInstance))
        {
            return;
        }

        // Only the launch id is sent; the rest of RemoteSessionLaunchInfo stays on this side.
        _sender.SendRemoteSession(new RemoteSessionContract { Id = info.Id });
    }

    /// <summary>
    /// No instance means any UI may handle it.
    /// </summary>
    private bool IsForThisInstance(Guid? instance)
    {
        // Example with _liveAppInstance = A: null gives true, A gives true, and any other id B
        // logs a trace and gives false.
        if (instance is null || instance == _liveAppInstance)
        {
            return true;
        }

        Log.Trace($"Skipping push meant for UI instance '{instance}'");
        return false;
    }
}
