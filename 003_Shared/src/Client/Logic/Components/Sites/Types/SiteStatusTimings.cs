/*
 * Records per-site connection timings in milliseconds as a start and duration pair for each of
 * DNS, TCP and TLS, each under a kebab-case JSON key; every value starts at zero.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;
public class SiteStatusTimings
{
    [JsonPropertyName("dns-start-time-ms")]
    public ulong DnsStartTimeMs { get; set; }


    [JsonPropertyName("dns-duration-ms")]
    public ulong DnsDurationMs { get; set; }

    [JsonPropertyName("tcp-start-time-ms")]
    public ulong TcpStartTimeMs { get; set; }

    [JsonPropertyName("tcp-duration-ms")]
    public ulong TcpDurationMs { get; set; }

    [JsonPropertyName("tls-start-time-ms")]
    public ulong TlsStartTimeMs { get; set; }

    [JsonPropertyName("tls-duration-ms")]
    public ulong TlsDurationMs { get; set; }
}
