using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Acknowledges a message sent by the gateway.
/// </summary>
public class RespondMessageContractLogic(RespondGenericContract contract) : EmpowerUserActionContractLogic<RespondGenericContract, DisplayMessageAction>(contract)
{
    protected override void SetActionData(RespondGenericContract contract, DisplayMessageAction action)
    {
        // Nothing to copy: the response carries only the id.
    }
}
