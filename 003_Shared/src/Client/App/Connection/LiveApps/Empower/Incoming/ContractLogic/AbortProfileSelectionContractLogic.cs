/*
 * Handles a request with no payload by telling the status provider to abort profile selection,
 * then answers with the general success code.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AbortProfileSelectionContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override Task<EmpowerJsonRpcResult> ProcessAsync(EmptyContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.AbortProfileSelection();

        // The result is built synchronously, so Task.FromResult wraps it and the method does not
        // need to be async.
        return Task.FromResult<EmpowerJsonRpcResult>(EmpowerJsonRpcReturnCodes.GeneralSuccess);
    }
}
