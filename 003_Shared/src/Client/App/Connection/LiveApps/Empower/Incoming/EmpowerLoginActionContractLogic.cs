/*
 * Base for requests that complete a login step. It checks that the pending login action has the
 * expected type and lets the subclass copy the contract's data into it. It then clears the
 * action's error message and submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    public abstract class EmpowerLoginActionContractLogic<TContract, TLoginActionType> : EmpowerContractLogic<TContract>
        where TContract : LoginContract
        where TLoginActionType : ILoginAction
    {
        protected EmpowerLoginActionContractLogic(TContract contract)
            : base(contract)
        {
        }

        protected override async Task<EmpowerJsonRpcResult> ProcessAsync(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            // A null action, or one of another type, yields LoginStateInvalid (-101), and nothing
            // is submitted.
            if (!(loginAction is TLoginActionType action))
            {
                Log.Warn($"Invalid state - unable to login with on view '{loginAction}'");
                return EmpowerJsonRpcReturnCodes.LoginStateInvalid;
            }

            await SetLoginActionDataAsync(action, contract).ConfigureAwait(false);

            action.RemoveErrorMessage();

            await action.SubmitAsync().ConfigureAwait(false);

            // Reached only after SubmitAsync completes; if submission throws, this flag is left as
            // it was and the caller maps the exception to InternalError.
            statusProvider.ClearCollectiveFailoverJustCompleted();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }

        protected abstract Task SetLoginActionDataAsync(TLoginActionType action, TContract contract);
    }
}
