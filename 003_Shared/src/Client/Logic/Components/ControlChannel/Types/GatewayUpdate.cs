/*
 * One gateway entry with name, hostname and weight; the required init properties force all three
 * to be set at construction and keep them fixed afterwards.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class GatewayUpdate
{
    public required string Name { get; init; }
    public required string Hostname { get; init; }
    public required int Weight { get; init; }

    public override string ToString()
    {
        return $"[{nameof(GatewayUpdate)}: {nameof(Name)} '{Name}', {nameof(Hostname)} '{Hostname}', {nameof(Weight)} {Weight}]";
    }
}
