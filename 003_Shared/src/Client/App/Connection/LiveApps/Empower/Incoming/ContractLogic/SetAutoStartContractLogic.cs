/*
 * Applies the UI's start-with-system switch to the status provider, then reports general success
 * once the call returns.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Turns starting with the system on or off.
/// </summary>
public class SetAutoStartContractLogic(SetAutoStartContract contract) : EmpowerContractLogic<SetAutoStartContract>(contract)
{
    /// <summary>
    /// The work is synchronous, so the success code is wrapped in a completed task instead of
    /// making the method async.
    /// </summary>
    protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetAutoStartContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // The flag is passed as received; whatever SetAutoStart does happens before success is
        // returned.
        statusProvider.SetAutoStart(contract.AutoStart);
        return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
    }
}
