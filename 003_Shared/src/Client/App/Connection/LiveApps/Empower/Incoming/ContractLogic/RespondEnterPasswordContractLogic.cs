/*
 * Copies the password from the credentials contract onto the given enter-password credentials
 * action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers an enter-password remedy with the password given.
/// </summary>
public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : EmpowerUserActionContractLogic<RespondCredentialsContract, EnterPasswordCredentialsAction>(contract)
{
    protected override void SetActionData(RespondCredentialsContract contract, EnterPasswordCredentialsAction action)
    {
        // The ! does no run-time check; a missing password is assigned as null.
        action.Password = contract.Password!;
    }
}
