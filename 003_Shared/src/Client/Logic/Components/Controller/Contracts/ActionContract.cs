using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One action of an entitlement or ringfence rule: what is allowed or blocked, to which hosts and
/// ports (or ICMP types).
/// </summary>
public class ActionContract
{
    [JsonPropertyName("action")]
    public string Action { get; set; } = "";

    [JsonPropertyName("subtype")]
    public string Subtype { get; set; } = "";

    [JsonPropertyName("direction")]
    public string Direction { get; set; } = "";

    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "";

    [JsonPropertyName("hosts")]
    public List<string> Hosts { get; set; } = [];

    [JsonPropertyName("ports")]
    public List<string> Ports { get; set; } = [];

    [JsonPropertyName("types")]
    public List<string> Types { get; set; } = [];

    public override string ToString() =>
        $"Action: {Action}, Subtype: {Subtype}, Hosts: {string.Join(",", Hosts)}, Ports: {string.Join(",", Ports)}";
}
