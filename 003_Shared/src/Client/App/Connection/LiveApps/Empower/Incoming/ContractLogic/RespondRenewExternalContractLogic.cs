using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Confirms renewing an external (SAML/OIDC) sign-in.
/// </summary>
public class RespondRenewExternalContractLogic(RespondGenericContract contract) : EmpowerUserActionContractLogic<RespondGenericContract, RenewUserAction>(contract)
{
    protected override void SetActionData(RespondGenericContract contract, RenewUserAction action)
    {
        // Nothing to copy: the response carries only the id.
    }
}
