using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Outcome of a configurator request, with an optional error and an extra message.
/// </summary>
public class GenericContract
{
    [JsonPropertyName("success")] public bool Success { get; set; }

    [JsonPropertyName("error")] public string? Error { get; set; }

    [JsonPropertyName("message")] public string? Message { get; set; }

    public override string ToString() => $"Success: {Success}, Error: {Error}, Message: {Message}";
}
