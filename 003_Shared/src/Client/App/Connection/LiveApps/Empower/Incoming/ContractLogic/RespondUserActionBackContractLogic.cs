/*
 * Handles the UI's back reply for a user action. The shared validation looks the action up by the
 * contract's id; if it succeeds, the action is cancelled and the validation's own result is
 * returned.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Backs out of the user action with the given id by cancelling it.
/// </summary>
public class RespondUserActionBackContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // When validation fails, result already holds the reply to send, and nothing is cancelled.
        if (!EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(contract.Id!, statusProvider, out var action, out var result))
        {
            return result;
        }

        // Cancellation is awaited first, so the reply is returned only after CancelAsync
        // completes.
        await action.CancelAsync().ConfigureAwait(false);
        // This returns the result set by the validation, not a fresh success code.
        return result;
    }
}
