/*
 * JSON shape of a telemetry collector endpoint: optional IPv4 and IPv6 addresses and a port that
 * is 0 when absent; OtelCollectorEndpoint checks these values.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class OtelConfigContract
{
    [JsonPropertyName("collectorIpv4")]
    public string? CollectorIpv4 { get; set; }
    [JsonPropertyName("collectorIpv6")]
    public string? CollectorIpv6 { get; set; }
    [JsonPropertyName("collectorPort")]
    public int CollectorPort { get; set; }
}
