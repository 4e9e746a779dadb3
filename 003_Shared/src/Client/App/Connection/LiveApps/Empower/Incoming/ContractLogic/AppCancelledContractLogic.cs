/*
 * Forwards an app-cancelled notification, keyed by the id in the request, to the action center
 * session. It reports general success after the asynchronous call finishes.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AppCancelledContractLogic(AppCancelledContract contract) :
        EmpowerContractLogic<AppCancelledContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(
            AppCancelledContract contract,
            ILoginAction loginAction,
            StatusProvider statusProvider,
            IActionCenterSession actionCenter)
    {
        // Id is nullable and is passed on as received, with no check here before the call.
        await actionCenter.AppCancelledAsync(contract.Id).ConfigureAwait(false);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
