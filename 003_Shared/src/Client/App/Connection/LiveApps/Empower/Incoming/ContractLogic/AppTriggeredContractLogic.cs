/*
 * Reports to the action center session that an app was triggered, passing the request's id and
 * live app instance, and answers with general success.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AppTriggeredContractLogic(AppTriggeredContract contract) :
        EmpowerContractLogic<AppTriggeredContract>(contract)
{
    protected override Task<EmpowerJsonRpcResult> ProcessAsync(
            AppTriggeredContract contract,
            ILoginAction loginAction,
            StatusProvider statusProvider,
            IActionCenterSession actionCenter)
    {
        // AppTriggered is a synchronous call, so the result is returned at once through
        // Task.FromResult. Either argument may be null when it is absent from the request.
        actionCenter.AppTriggered(contract.Id, contract.LiveAppInstance);
        return Task.FromResult<EmpowerJsonRpcResult>(EmpowerJsonRpcReturnCodes.GeneralSuccess);
    }
}
