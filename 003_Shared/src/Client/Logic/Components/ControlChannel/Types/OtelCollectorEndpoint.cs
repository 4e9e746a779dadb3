/*
 * Read-only copy of a collector config contract, with a validity check.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class OtelCollectorEndpoint
{
    public OtelCollectorEndpoint(OtelConfigContract contract)
    {
        Ipv4 = contract.CollectorIpv4;
        Ipv6 = contract.CollectorIpv6;
        Port = contract.CollectorPort;
    }

    public string Ipv4 { get; }
    public string Ipv6 { get; }
    public int Port { get; }

    /// <summary>
    /// Valid needs at least one non-empty address and a port from 1 to 65535. For example, an empty
    /// IPv4 with IPv6 set and port 8080 passes, while any address with port 0, the default when the
    /// port is absent, fails.
    /// </summary>
    public bool IsValid => (!string.IsNullOrEmpty(Ipv4) || !string.IsNullOrEmpty(Ipv6)) && Port is > 0 and <= 65535;

    public override string ToString()
    {
        return $"[{nameof(OtelCollectorEndpoint)}: {nameof(Ipv4)} '{Ipv4}', {nameof(Ipv6)} '{Ipv6}', {nameof(Port)} {Port}]";
    }
}
