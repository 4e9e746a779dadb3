/*
 * Copies the request's certificate thumbprint, which may be null, onto the CertificateLoginAction
 * and completes synchronously; nothing is submitted here.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateContractLogic(LoginCertificateContract contract) :
        EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>(contract)
{
    protected override Task SetLoginActionDataAsync(CertificateLoginAction action, LoginCertificateContract contract)
    {
        action.SetCertificateThumbprint(contract.Thumbprint);
        // Returns a completed task, since nothing needs to be awaited.
        return Task.CompletedTask;
    }
}
