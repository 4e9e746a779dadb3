/*
 * Copies the code from the contract's Pin field into the OTP action's Otp property.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers an OTP action with the code given.
/// </summary>
public class RespondMfaContractLogic(RespondMfaContract contract) : EmpowerUserActionContractLogic<RespondMfaContract, OtpAction>(contract)
{
    protected override void SetActionData(RespondMfaContract contract, OtpAction action)
    {
        // Pin holds the one-time code here; there is no null check.
        action.Otp = contract.Pin!;
    }
}
