using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the external (SAML/OIDC) sign-in, tied to the UI instance that asked for it.
/// </summary>
public class LoginSamlContractLogic(LoginSamlContract contract) :
        EmpowerLoginActionContractLogic<LoginSamlContract, ExternalLoginAction>(contract)
{
    protected override Task SetLoginActionDataAsync(ExternalLoginAction action, LoginSamlContract contract)
    {
        action.SwitchUser = contract.SwitchUser;
        action.LiveAppInstance = contract.LiveAppInstance;

        return Task.CompletedTask;
    }
}
