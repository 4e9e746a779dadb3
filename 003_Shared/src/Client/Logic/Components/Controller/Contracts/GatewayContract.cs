using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A gateway of a site; Weight steers which gateway the client prefers.
/// </summary>
public class GatewayContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("weight")]
    public int Weight { get; set; }
}
