/*
 * Hands the certificate PIN from the request to a CertificateLoginAction, or marks the PIN prompt
 * as cancelled instead; nothing is submitted here.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificatePinContractLogic(LoginCertificateContract contract) :
        EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>(contract)
{
    protected override Task SetLoginActionDataAsync(CertificateLoginAction action, LoginCertificateContract contract)
    {
        // CancelPin takes precedence: a request with cancelPin set to true that also carries a pin
        // only cancels, and the pin is ignored.
        if (contract.CancelPin)
        {
            action.SetCancelPin();
        }
        else
        {
            action.Pin = contract.Pin.ToSecureString();
        }

        return Task.CompletedTask;
    }
}
