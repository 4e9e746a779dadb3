/*
 * Handles a profile link sent by the UI. It first records whether to log in automatically, then
 * has setup logic create the profile from the link. An ErrorMessageException becomes an error
 * reply carrying the exception's message.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Creates a profile from a profile link and selects it; an invalid link comes back as the user-facing error.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : EmpowerContractLogic<UrlContract>(contract)
{
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(UrlContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        try
        {
            // This is set before creation starts, so the flag is in place while
            // CreateNewProfileAsync runs. It stays set even if creation then fails.
            statusProvider.ShouldAutoLogin = contract.AutoLogin;
            await statusProvider.SetupLogic.CreateNewProfileAsync(contract.Url!).ConfigureAwait(false);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
        catch (ErrorMessageException e)
        {
            // Only ErrorMessageException is caught; any other exception leaves this method.
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
        }
    }
}
