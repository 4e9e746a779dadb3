/*
 * Copies the reason text from the contract onto the given reason action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a reason request with the text given.
/// </summary>
public class RespondReasonContractLogic(RespondReasonContract contract) : EmpowerUserActionContractLogic<RespondReasonContract, ReasonAction>(contract)
{
    protected override void SetActionData(RespondReasonContract contract, ReasonAction action)
    {
        // There is no check for null or empty text; whatever the contract holds is set.
        action.Reason = contract.Reason!;
    }
}
