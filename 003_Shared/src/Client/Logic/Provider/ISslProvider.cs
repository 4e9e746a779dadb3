/*
 * Declares how a client generates an RSA key pair and combines it with a signed client certificate
 * into a certificate string.
 */
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();
    string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate);
}
