/*
 * Deactivates the user action whose id the request carries, through the action center session, and
 * reports general success once the call completes.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class DeactivateActionContractLogic(UserActionContract contract) :
        EmpowerContractLogic<UserActionContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(
            UserActionContract contract,
            ILoginAction loginAction,
            StatusProvider statusProvider,
            IActionCenterSession actionCenter)
    {
        // This follows the same flow as activation: await the session call, then report success.
        // Exceptions from the call propagate to the caller.
        await actionCenter.DeactivateActionAsync(contract.Id!).ConfigureAwait(false);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
