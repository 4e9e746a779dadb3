/*
 * Copies gateway update contracts into GatewayUpdate objects with name, hostname and weight, and
 * formats them for logs.
 */
using System.Linq;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class GatewayConfigRelay
{
    public List<GatewayUpdate> Gateways { get; }

    public GatewayConfigRelay(IEnumerable<GatewayUpdateContract> gateways)
    {
        // ToList runs the projection once, so later changes to the source sequence do not show in
        // Gateways.
        Gateways = gateways.Select(gateway => new GatewayUpdate()
        {
            Name = gateway.Name,
            Hostname = gateway.Hostname,
            Weight = gateway.Weight
        }).ToList();
    }

    public override string ToString()
    {
        return $"[{nameof(GatewayConfigRelay)}: {nameof(Gateways)} [{string.Join(", ", Gateways)}]]";
    }
}
