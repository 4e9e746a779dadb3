/*
 * Gives certificate sign-ins their own failure text under a separate resource key.
 */
namespace Shared.Client.Resources;

public class CertificateAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => I18NHelper.Localize("CertificateAuthenticationFailed");
}
