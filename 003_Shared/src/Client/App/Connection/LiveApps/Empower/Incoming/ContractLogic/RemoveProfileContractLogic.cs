/*
 * Looks through the stored setup profiles for one whose ExtractedId equals the requested id, and
 * hands the first match to the setup logic for removal.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Removes the stored profile with the given id; an unknown id is an error.
/// </summary>
public class RemoveProfileContractLogic(SetProfileContract contract) : EmpowerContractLogic<SetProfileContract>(contract)
{
    protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetProfileContract contract, ILoginAction loginAction,
            StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // Null entries in the list are skipped by the ?. check; with duplicate ids only the first
        // match is taken.
        var profile = statusProvider.AppSettings.Setup.Profiles.FirstOrDefault(p => p?.ExtractedId == contract.Profile);
        if (profile is null)
        {
            // An id with no matching profile yields GeneralError and removes nothing.
            return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralError);
        }

        statusProvider.SetupLogic.RemoveProfileAsync(profile);
        return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
    }
}
