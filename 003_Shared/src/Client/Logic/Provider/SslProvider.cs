/*
 * Generates 4096-bit RSA key pairs and bundles a signed client certificate with its private key
 * into PKCS#12 through the native SslWrapper shim.
 */
using Shared.Client.Types.RsaKey;
using Shared.Ssl;

namespace Shared.Client.Logic.Provider;

internal class SslProvider : ISslProvider
{
    public RsaKeyPair GenerateKeyPair()
    {
        var keys = SslWrapper.shim_rsa_keygen(4096).Split(',');
        return new RsaKeyPair(keys[1], keys[0]);
    }

    public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate)
    {
        return SslWrapper.shim_pkcs12_create(signedClientCertificate, rsaKeyPair.PrivateKey);
    }
}
