/*
 * Keeps the last known collector endpoint and raises Updated whenever a different one is offered.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Tokens;

public class OtelCollectorEndpointHolder
{
    public string Ipv4 { get; private set; }
    public string Ipv6 { get; private set; }
    public int Port { get; private set; }

    public event Action Updated;

    /// <summary>
    /// Checks and stores at once. On a full match it returns false and changes nothing; otherwise
    /// it stores the new values before raising Updated, so handlers read the new endpoint.
    /// </summary>
    public bool IsUpdated(OtelCollectorEndpoint endpoint)
    {
        if (Ipv4 == endpoint.Ipv4 && Ipv6 == endpoint.Ipv6 && Port == endpoint.Port)
        {
            return false;
        }
        
        Ipv4 = endpoint.Ipv4;
        Ipv6 = endpoint.Ipv6;
        Port = endpoint.Port;
        Updated?.Invoke();
        
        return true;
    }

    public override string ToString() => $"[OtelCollectorEndpointHolder: Ipv4 '{Ipv4}', Ipv6 '{Ipv6}', Port {Port}]";
}
