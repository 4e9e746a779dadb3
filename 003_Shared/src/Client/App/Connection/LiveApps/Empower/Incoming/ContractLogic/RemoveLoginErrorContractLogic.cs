/*
 * Resets the visible error state of the pending login action and pushes the new state to the UI.
 * With no pending action it does nothing and still reports success.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Clears the error and the logout message of the pending login action, if there is one.
/// </summary>
public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // A null loginAction means no login is pending, which is not an error here.
        if (loginAction is not null)
        {
            loginAction.RemoveErrorMessage();
            loginAction.LogoutErrorMessage = null;
            // Sent after both messages are cleared, so the UI gets one update with neither message
            // shown.
            statusProvider.SendCurrentState();
        }

        return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
    }
}
