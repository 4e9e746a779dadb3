namespace Shared.Vpn;

/// <summary>
/// A gateway of a site as the tunnel code picks it: address and weight from the site config, plus
/// the health the tunnel has seen (dead since, unhealthy apps).
/// </summary>
public class VpnGateway(string id, string hostname, int port, string? protocol, int weight)
{
    public string Id { get; } = id;
    public string? Hostname { get; set; } = hostname;
    public int Port { get; } = port;

    /// <summary>
    /// "dtls", "quic" or another value for TLS.
    /// </summary>
    public string? Protocol { get; } = protocol;

    public int Weight { get; } = weight;

    /// <summary>
    /// When a connection to it last failed; MinValue when never.
    /// </summary>
    public DateTime DeadAt { get; set; }

    public uint AppsTotal { get; set; }
    public uint AppsUnhealthy { get; set; }
    public DateTime AppsHealthTime { get; set; }
}
