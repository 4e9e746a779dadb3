/*
 * Snapshot of session state for JSON: connection and suspension flags, IPv4 and IPv6 addresses as
 * strings, user name, and flags for ring-fencing, device proxy and the portal banner.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Information about the VPN session.
    /// </summary>
    public class SessionDetailsContract
    {
        [JsonPropertyName("connected")]
        public bool Connected { get; set; }

        [JsonPropertyName("suspended")]
        public bool Suspended { get; set; }

        [JsonPropertyName("suspendedByPolicy")]
        public bool SuspendedByPolicy { get; set; }

        /// <summary>
        /// Addresses travel as text; the contract neither parses nor validates them.
        /// </summary>
        [JsonPropertyName("ip4")]
        public string Ip4 { get; set; }

        [JsonPropertyName("ip6")]
        public string Ip6 { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("ringfenceEnabled")]
        public bool RingfenceEnabled { get; set; }

        [JsonPropertyName("deviceProxyEnabled")]
        public bool DeviceProxyEnabled { get; set; }

        [JsonPropertyName("portalBannerShown")]
        public bool PortalBannerShown { get; set; }
    }
}
