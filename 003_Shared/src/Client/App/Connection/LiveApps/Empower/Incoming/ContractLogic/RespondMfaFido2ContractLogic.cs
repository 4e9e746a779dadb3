using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the FIDO2 check of an OTP action.
/// </summary>
public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : EmpowerUserActionContractLogic<RespondGenericContract, OtpAction>(contract)
{
    protected override void SetActionData(RespondGenericContract contract, OtpAction action)
    {
        // Nothing to copy: the response carries only the id.
    }
}
