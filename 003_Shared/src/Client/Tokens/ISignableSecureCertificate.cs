/*
 * Abstracts the store or device behind a SecureCertificate: reading smart card properties, signing
 * with or without a PIN, and exporting DER bytes.
 */
using System.Security;

namespace Shared.Client.Tokens
{
    public interface ISignableSecureCertificate
    {
        SmartCardProperties GetSmartCardProperties(SecureCertificate certificate);

        byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] data, out bool requiresPin);
        
        byte[] SignSecureCertificateDataUsingPin(SecureCertificate certificate, byte[] data, SecureString pin);

        byte[] FetchSecureCertificateDer(SecureCertificate certificate);

        /// <summary>
        /// These default bodies let implementations that keep no PIN cache skip these members.
        /// Fetch returns null, while store and remove do nothing.
        /// </summary>
        public SecureString FetchCertificatePin(string thumbprint) => null;

        public void StoreCertificatePin(string thumbprint, SecureString pin)
        {
        }

        public void RemoveCertificatePin(string thumbprint)
        {
        }
    }
}
