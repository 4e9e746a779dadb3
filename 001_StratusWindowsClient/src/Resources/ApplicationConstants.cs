/*
 * String identifiers used for naming, registry paths, credential keys and the certificate store.
 */
namespace Stratus.WindowsClient.Resources
{
    internal static class ApplicationConstants
    {
        public const string Id = "Evsatix";
        public const string Executable = "Evsatix SDP";
        public const string RegKeyId = "EvsaTix Lite";
        public const string RegKeySettings = "Lite";
        /// <summary>
        /// Composed at compile time, so CredentialKeyId is "Evsatix:Credentials" and
        /// CertificatePinKeyId is "Evsatix:CertificatePin".
        /// </summary>
        public const string CredentialKeyId = Id + ":Credentials";
        public const string CertificatePinKeyId = Id + ":CertificatePin";
        /// <summary>
        /// As verbatim strings, these keep each doubled backslash as two characters.
        /// </summary>
        public const string RegistryName = @"Software\\EvsaTix\\Lite";
        public const string RegistryShared = @"Software\\EvsaTix\\";
        public const string CertificateStoreName = "Evsatix";
        public const string UpdateServiceName = "EvsatixUpdateService";
    }
}
