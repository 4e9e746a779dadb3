/*
 * Copies the password from the UI's reply into the renewal action that the base class hands to
 * SetActionData.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renews the sign-in with the password given.
/// </summary>
public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : EmpowerUserActionContractLogic<RespondCredentialsContract, RenewCredentialsAction>(contract)
{
    protected override void SetActionData(RespondCredentialsContract contract, RenewCredentialsAction action)
    {
        // The null-forgiving operator adds no check, so a null password reaches the action
        // unchanged.
        action.Password = contract.Password!;
    }
}
