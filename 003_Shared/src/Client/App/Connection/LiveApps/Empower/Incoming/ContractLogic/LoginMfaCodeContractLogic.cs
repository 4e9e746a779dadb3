/*
 * Submits a one-time code from the request through the current login action, provided that action
 * is an OnBoardingOtpAction. Otherwise it returns a general error without touching anything.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract)
        : EmpowerContractLogic<LoginMfaCodeContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(LoginMfaCodeContract contract,
            ILoginAction loginAction,
            StatusProvider statusProvider,
            IActionCenterSession actionCenter)
    {
        if (loginAction is not OnBoardingOtpAction action)
        {
            return EmpowerJsonRpcReturnCodes.GeneralError;
        }

        action.Otp = contract.Pin;
        // The old error message is cleared before SubmitAsync, so an error raised by this
        // submission is not wiped out afterwards.
        action.RemoveErrorMessage();
        await action.SubmitAsync().ConfigureAwait(false);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
