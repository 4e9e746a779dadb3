using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the push approval of an OTP action.
/// </summary>
public class RespondMfaPushContractLogic(UserActionContract contract) : EmpowerUserActionContractLogic<UserActionContract, OtpAction>(contract)
{
    protected override void SetActionData(UserActionContract contract, OtpAction action)
    {
        // Nothing to copy: the response carries only the id.
    }
}
