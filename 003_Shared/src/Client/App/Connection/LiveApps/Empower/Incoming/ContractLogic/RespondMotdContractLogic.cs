/*
 * Passes the message id and the hide choice from the contract to the action center, waits for the
 * confirmation to finish and then reports success.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Confirms the message of the day, optionally hiding it from now on.
/// </summary>
public class RespondMotdContractLogic(MessageOfTheDayContract contract) : EmpowerContractLogic<MessageOfTheDayContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(MessageOfTheDayContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // An exception from the confirmation propagates, so success is returned only after the
        // confirmation completed; Id is not checked for null.
        await actionCenter.ConfirmMessageOfTheDayAsync(contract.Id!, contract.HideMessage).ConfigureAwait(false);
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
