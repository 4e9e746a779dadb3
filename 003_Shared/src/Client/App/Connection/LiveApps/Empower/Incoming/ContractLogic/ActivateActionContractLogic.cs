/*
 * Activates a user action in the action center session, using the id the request carries. It
 * answers with general success once that call has completed, and any exception from the activation
 * propagates out of ProcessAsync.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ActivateActionContractLogic(UserActionContract contract) :
        EmpowerContractLogic<UserActionContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(
            UserActionContract contract,
            ILoginAction loginAction,
            StatusProvider statusProvider,
            IActionCenterSession actionCenter)
    {
        // ConfigureAwait(false) lets the rest of the method continue without returning to the
        // caller's context.
        await actionCenter.ActivateActionAsync(contract.Id!).ConfigureAwait(false);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
