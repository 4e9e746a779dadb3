using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Confirms the external sign-in for an enter-password remedy.
/// </summary>
public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : EmpowerUserActionContractLogic<RespondGenericContract, EnterPasswordExternalAction>(contract)
{
    protected override void SetActionData(RespondGenericContract contract, EnterPasswordExternalAction action)
    {
        // Nothing to copy: the response carries only the id.
    }
}
