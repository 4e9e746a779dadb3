/*
 * Keeps the client on the profile it failed over to. It only clears the just-completed failover
 * flag and sends the new state; no reconnect is started.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Stays on the fallback profile and dismisses the failover notice.
/// </summary>
public class RespondReconnectFallbackProfileCancelContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // Cleared before SendCurrentState so that the state sent no longer carries the failover
        // notice.
        statusProvider.ClearCollectiveFailoverJustCompleted();
        statusProvider.SendCurrentState();
        return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
    }
}
