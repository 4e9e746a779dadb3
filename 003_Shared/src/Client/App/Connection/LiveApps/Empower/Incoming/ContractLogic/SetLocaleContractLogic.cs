/*
 * Passes the locale from the UI's request to the status provider and reports general success once
 * that call returns.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Switches the display language; a null locale is ignored by the status provider.
/// </summary>
public class SetLocaleContractLogic(SetLocaleContract contract) : EmpowerContractLogic<SetLocaleContract>(contract)
{
    /// <summary>
    /// The work is synchronous, so the success code is wrapped in a completed task rather than
    /// awaited.
    /// </summary>
    protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetLocaleContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // The null-forgiving operator only quiets the compiler; a null locale is still handed to
        // SetLocale.
        statusProvider.SetLocale(contract.Locale!);
        return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
    }
}
