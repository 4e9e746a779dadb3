using System.Text.Json.Serialization;
using Shared.Extensions;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Reply to send-config: overall success and one result per setting supplied.
/// </summary>
public class ConfigurationResponseContract
{
    [JsonPropertyName("success")] public bool Success { get; init; }

    [JsonPropertyName("results")] public List<ParseResultContract>? Results { get; init; }

    public override string ToString() => $"Success: {Success}, Results: {Results?.ToArrayString()}";
}
