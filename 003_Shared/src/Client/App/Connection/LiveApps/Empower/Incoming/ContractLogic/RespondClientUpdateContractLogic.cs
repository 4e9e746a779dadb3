/*
 * Asks the status provider to start the client update and turns its (success, error) pair into a
 * JSON-RPC result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the client update; a failure comes back with its message.
/// </summary>
public class RespondClientUpdateContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(EmptyContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        var (success, errorMessage) = await statusProvider.StartUpdatingAsync().ConfigureAwait(false);
        if (success)
        {
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }

        // A failure with a message returns that text as a custom error; a null error or a null
        // message falls back to GeneralError. For example, (false, error with Message "disk full")
        // gives a custom error carrying "disk full".
        return errorMessage?.Message is { } message
            ? EmpowerJsonRpcResult.CreateErrorWithCustomMessage(message)
            : EmpowerJsonRpcReturnCodes.GeneralError;
    }
}
