/*
 * Handles a FIDO2 PIN sent for the login screen. Only an onboarding OTP action takes the PIN; its
 * old error is then cleared and it is submitted, and success is returned once the submit has
 * finished.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sends the FIDO2 PIN to an onboarding OTP action; any other login action is rejected.
/// </summary>
public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : EmpowerContractLogic<LoginMfaCodeContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(LoginMfaCodeContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // A null action or any other action type fails with GeneralError, and nothing is changed.
        if (loginAction is not OnBoardingOtpAction action)
        {
            return EmpowerJsonRpcReturnCodes.GeneralError;
        }

        action.Fido2Pin = contract.Pin!;
        // The error is removed before SubmitAsync, so an error that the submit itself sets is not
        // wiped afterwards.
        action.RemoveErrorMessage();
        await action.SubmitAsync().ConfigureAwait(false);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
