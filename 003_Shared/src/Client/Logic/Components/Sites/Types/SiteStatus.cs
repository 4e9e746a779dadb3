using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// State of one site as the VPN driver reports it in its "status" call. Status is the driver's
/// string; SiteState is read from it.
/// </summary>
public class SiteStatus
{
    [JsonPropertyName("gateway")]
    public string? GatewayName { get; init; }

    [JsonPropertyName("host")]
    public string? Host { get; set; }

    [JsonPropertyName("ip")]
    public string? Ip { get; set; }

    [JsonPropertyName("nat-mode")]
    public string? NatMode { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("error-code")]
    public VpnErrorCode VpnErrorCode { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("reconnect-reason")]
    public string? ReconnectReason { get; init; }

    [JsonPropertyName("timings")]
    public SiteStatusTimings? Timings { get; init; }

    [JsonPropertyName("traceparent")]
    public string? TraceParent { get; init; }

    [JsonPropertyName("previous-traceparent")]
    public string? PreviousTraceParent { get; init; }

    /// <summary>
    /// "up", "connected" and "disconnected" (any case) map to their states; no status or any
    /// other string is Down.
    /// </summary>
    [JsonIgnore]
    public SiteState SiteState => Status?.ToLowerInvariant() switch
    {
        "up" => SiteState.Up,
        "connected" => SiteState.Connected,
        "disconnected" => SiteState.Disconnected,
        _ => SiteState.Down
    };

    public override string ToString()
    {
        return $"[{nameof(SiteStatus)}: {nameof(Status)} '{Status}', {nameof(GatewayName)} '{GatewayName}', {nameof(VpnErrorCode)} {VpnErrorCode}, {nameof(Error)} '{Error}']";
    }
}
