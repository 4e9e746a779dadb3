using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a FIDO2 OTP action with the PIN given.
/// </summary>
public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : EmpowerUserActionContractLogic<RespondMfaContract, OtpAction>(contract)
{
    protected override void SetActionData(RespondMfaContract contract, OtpAction action)
    {
        action.Fido2Pin = contract.Pin!;
    }
}
