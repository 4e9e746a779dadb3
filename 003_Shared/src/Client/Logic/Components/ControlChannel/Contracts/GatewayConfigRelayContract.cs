/*
 * JSON list of gateway updates read from "gatewayUpdates"; it stays an empty list when that member
 * is absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class GatewayConfigRelayContract
{
    [JsonPropertyName("gatewayUpdates")]
    public List<GatewayUpdateContract> Gateways { get; set; } = [];
}
