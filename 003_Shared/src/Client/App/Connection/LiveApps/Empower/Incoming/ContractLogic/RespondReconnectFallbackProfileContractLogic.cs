/*
 * Answers the UI's request to leave the fallback profile by changing status-provider state in four
 * steps, then reporting general success. Nothing is read from the contract.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Leaves the fallback profile: every profile of the group may be tried again and the group is selected anew.
/// </summary>
public class RespondReconnectFallbackProfileContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    /// <summary>
    /// The work is synchronous, so the success code is wrapped in an already completed task and
    /// nothing is awaited.
    /// </summary>
    protected override Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.ManuallyTriggeredFallback();
        statusProvider.ClearCollectiveFailoverJustCompleted();
        // This runs before RefreshSelectedProfile, so the reselection sees the group with its
        // unavailable marks already cleared.
        statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        statusProvider.SetupLogic.RefreshSelectedProfile();
        return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
    }
}
