using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Result of applying one configuration setting; a null Success counts as a failure.
/// </summary>
public class ParseResultContract
{
    [JsonPropertyName("success")] public bool? Success { get; init; }

    [JsonPropertyName("response")] public string? Response { get; init; }

    public override string ToString() => $"Success: {Success}, Response: {Response}";
}
