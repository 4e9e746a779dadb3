/*
 * Loads X.509 certificates and derives identifying strings from them: a SHA-256 hash of the raw
 * certificate bytes as a hex thumbprint, and the simple subject name.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography
{
    public static class CertificateExtensions
    {
        public static X509Certificate2 GetAppCertificate(string path)
        {
            try
            {
                return new X509Certificate2(path);
            }
            catch (CryptographicException e)
            {
                Debug.Log.Error("Could not parse the certificate of installer. " + e.Message);
            }
            // Reached only when parsing threw a CryptographicException, which is logged, so
            // callers get null instead of an exception.
            return null;
        }

        public static string GetSha256Thumbprint(this X509Certificate2 cert)
        {
            // BitConverter yields uppercase hex pairs joined by dashes, e.g. bytes 0xAB, 0x01
            // become "AB-01".
            return BitConverter.ToString(SHA256.HashData(cert.RawData));
        }

        public static string GetSha256ThumbprintLower(this string base64EncodedDer)
        {
            var cert = new X509Certificate2(Convert.FromBase64String(base64EncodedDer));
            // Dropping dashes and lowercasing turns "AB-01" into "ab01", giving 64 characters for
            // the 32-byte hash.
            return cert.GetSha256Thumbprint().Replace("-", "").ToLower();
        }
        public static string GetSimpleName(this X509Certificate2 cert)
        {
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }
    }
}
