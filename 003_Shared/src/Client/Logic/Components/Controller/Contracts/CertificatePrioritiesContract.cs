using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One certificate selection rule: Type is "Template" or "Issuer", Value the text to match.
/// </summary>
public class CertificatePrioritiesContract
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("value")]
    public string Value { get; set; } = "";
}
