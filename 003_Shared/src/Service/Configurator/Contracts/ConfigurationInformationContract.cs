using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// One stored setting: whether it is configured, its value and a readable description.
/// </summary>
public class ConfigurationInformationContract
{
    [JsonPropertyName("identifier")] public string? Identifier { get; init; }

    [JsonPropertyName("configured")] public bool Configured { get; set; }

    [JsonPropertyName("value")] public string? Value { get; set; }

    [JsonPropertyName("response")] public string? Response { get; set; }

    public override string ToString() => $"{Identifier}: {Response}";
}
