/*
 * Flags the certificate login action for refresh and submits it straight away, whereas the other
 * two certificate handlers here only set data.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateRefreshContractLogic(LoginCertificateContract contract) :
        EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>(contract)
{
    protected override async Task SetLoginActionDataAsync(CertificateLoginAction action, LoginCertificateContract contract)
    {
        // Refresh must be set before SubmitAsync so that the submission sees it.
        action.Refresh = true;
        await action.SubmitAsync().ConfigureAwait(false);
    }
}
