/*
 * Takes a request with no payload, asks the action center session to cancel the automatic login,
 * and answers with general success after that call completes.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class CancelAutoLoginContractLogic(EmptyContract contract) :
        EmpowerContractLogic<EmptyContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(
            EmptyContract contract,
            ILoginAction loginAction,
            StatusProvider statusProvider,
            IActionCenterSession actionCenter)
    {
        // Success is reported only after the cancellation task finishes; if the task throws, no
        // result is returned here.
        await actionCenter.CancelAutoLoginAsync().ConfigureAwait(false);
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
