using System.Text.Json.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A ringfence rule from the authorization reply; each of its actions becomes one firewall rule.
/// </summary>
public class RingfenceRuleContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("actions")]
    public List<ActionContract> Actions { get; set; } = [];

    public override string ToString() => $"Name: {Name}, Actions: {Actions.ToArrayString()}";
}
