using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Confirms renewing the sign-in with the certificate.
/// </summary>
public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : EmpowerUserActionContractLogic<RespondGenericContract, RenewCertificateAction>(contract)
{
    protected override void SetActionData(RespondGenericContract contract, RenewCertificateAction action)
    {
        // Nothing to copy: the response carries only the id.
    }
}
