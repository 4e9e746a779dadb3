/*
 * Returns a signed VPN certificate string for an RSA public key.
 */
namespace Shared.Client.Logic.Components.Controller;

public interface IVpnCertificateFetcher
{
    Task<string> SignVpnCertificateAsync(string rsaPublicKey);
}
