using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Acknowledges the notice about an unsupported shortcut.
/// </summary>
public class RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : EmpowerUserActionContractLogic<RespondGenericContract, UnsupportedShortcutAction>(contract)
{
    protected override void SetActionData(RespondGenericContract contract, UnsupportedShortcutAction action)
    {
        // Nothing to copy: the response carries only the id.
    }
}
