/*
 * Cancels the current login step, but only when the active login action is an OnBoardingOtpAction.
 * For any other login action type, including null, it answers with a general error and changes
 * nothing.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class CancelLoginContractLogic(EmptyContract contract) :
        EmpowerContractLogic<EmptyContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(
            EmptyContract contract,
            ILoginAction loginAction,
            StatusProvider statusProvider,
            IActionCenterSession actionCenter)
    {
        if (loginAction is not OnBoardingOtpAction action)
        {
            return EmpowerJsonRpcReturnCodes.GeneralError;
        }

        // Success is returned only after CancelAsync has completed.
        await action.CancelAsync().ConfigureAwait(false);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
