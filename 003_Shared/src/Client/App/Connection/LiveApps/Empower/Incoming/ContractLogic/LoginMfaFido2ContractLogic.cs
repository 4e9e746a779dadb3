/*
 * Submits the current login action when it is an OnBoardingOtpAction, without assigning an Otp as
 * the code-based MFA handler does. For any other login action type it returns a general error.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2ContractLogic(EmptyContract contract)
        : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(EmptyContract contract,
            ILoginAction loginAction,
            StatusProvider statusProvider,
            IActionCenterSession actionCenter)
    {
        if (loginAction is not OnBoardingOtpAction action)
        {
            return EmpowerJsonRpcReturnCodes.GeneralError;
        }

        // Clearing the message first keeps any error produced by SubmitAsync visible afterwards.
        action.RemoveErrorMessage();
        await action.SubmitAsync().ConfigureAwait(false);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
