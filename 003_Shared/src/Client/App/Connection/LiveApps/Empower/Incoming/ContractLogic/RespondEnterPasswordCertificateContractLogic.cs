using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Confirms the certificate for an enter-password remedy.
/// </summary>
public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : EmpowerUserActionContractLogic<RespondGenericContract, EnterPasswordCertificateAction>(contract)
{
    protected override void SetActionData(RespondGenericContract contract, EnterPasswordCertificateAction action)
    {
        // Nothing to copy: the response carries only the id.
    }
}
