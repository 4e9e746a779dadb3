/*
 * Network status for JSON: distinguished name, login flag, DNS servers and search domains, and
 * whether local DNS requests are blocked. The Idp DNS lists appear only in memory and in the
 * ToString text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class WebStatusContract
    {
        [JsonPropertyName("distinguishedName")]
        public string DistinguishedName { get; set; }

        [JsonPropertyName("loggedIn")]
        public bool LoggedIn { get; set; }

        [JsonPropertyName("dnsServers")]
        public List<string> DnsServers { get; set; }

        [JsonPropertyName("dnsSearchDomains")]
        public List<string> DnsSearchDomains { get; set; }

        [JsonPropertyName("blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; set; }

        /// <summary>
        /// JsonIgnore keeps this list and the next out of the serialized JSON.
        /// </summary>
        [JsonIgnore]
        public List<string> IdpDnsServers { get; set; }

        [JsonIgnore]
        public List<string> IdpDnsSearchDomains { get; set; }

        public override string ToString()
        {
            // Null lists are swapped for empty ones so string.Join always gets a list. For
            // example, DnsServers of a and b prints as "DnsServers: a, b", and a null list prints
            // as "DnsServers: ".
            return
                $"DistinguishedName: {DistinguishedName}, LoggedIn: {LoggedIn}, " +
                $"DnsServers: {string.Join(", ", DnsServers ?? new List<string>())}, DnsSearchDomains: {string.Join(", ", DnsSearchDomains ?? new List<string>())}, " +
                $"BlockLocalDnsRequests: {BlockLocalDnsRequests}, IdpDnsServers: {string.Join(", ", IdpDnsServers ?? new List<string>())}, " +
                $"IdpDnsSearchDomains: {string.Join(", ", IdpDnsSearchDomains ?? new List<string>())}";
        }
    }
}
