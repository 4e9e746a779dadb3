/*
 * Applies the UI's automatic-SAML switch to the status provider, then reports general success once
 * the call returns.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Turns automatic SAML sign-in on or off.
/// </summary>
public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : EmpowerContractLogic<SetAutoSamlContract>(contract)
{
    /// <summary>
    /// The work is synchronous, so the success code is wrapped in a completed task instead of
    /// making the method async.
    /// </summary>
    protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetAutoSamlContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // The flag is passed as received; any storing or state push happens inside SetAutoSaml
        // before success is returned.
        statusProvider.SetAutoSaml(contract.AutoSaml);
        return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
    }
}
