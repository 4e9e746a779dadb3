/*
 * Describes one certificate for JSON serialization, each property under its camel-case key. The
 * validity dates are plain strings, so their format is whatever the code filling the contract
 * writes.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class CertificateContract
    {
        [JsonPropertyName("thumbprint")]
        public string Thumbprint { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("issuer")]
        public string Issuer { get; set; }

        [JsonPropertyName("subjectAlternativeName")]
        public string SubjectAlternativeName { get; set; }

        [JsonPropertyName("validFrom")]
        public string ValidFrom { get; set; }

        [JsonPropertyName("validTo")]
        public string ValidTo { get; set; }

        /// <summary>
        /// Serialized as a JSON boolean, false when not set.
        /// </summary>
        [JsonPropertyName("hasPriority")]
        public bool HasPriority { get; set; }

    }
}
