using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A claim the controller asks the device to collect: Command names the collector (for example
/// "processList", "serviceList" or "runScript"), ClaimName the claim the result is stored under.
/// </summary>
public class OnDemandClaimContract
{
    [JsonPropertyName("claimName")]
    public string? ClaimName { get; set; }

    [JsonPropertyName("command")]
    public string? Command { get; set; }

    [JsonPropertyName("parameters")]
    public Dictionary<string, string> Parameters { get; set; } = new();

    public override string ToString() => $"ClaimName: {ClaimName}, Command: {Command}";
}
