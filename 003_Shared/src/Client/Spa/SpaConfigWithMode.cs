using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// SPA settings handed to the VPN driver with a site. Compared by value, so an unchanged key does
/// not redeploy the site.
/// </summary>
public record SpaConfigWithMode(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("key")] string? Key)
{
    public const string ModeNone = "none";
    public const string ModeUdpTcp = "udp-tcp";

    /// <summary>
    /// The key stays out of logs.
    /// </summary>
    public override string ToString() => $"Mode: {Mode}, Name: {Name}";
}
