using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One identity provider as the controller describes it; Type picks the provider class
/// (radius, credentials, saml, oidc, certificate, ...), the other fields apply per type.
/// </summary>
public class ProviderNameObject
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("redirectUrl")]
    public string? RedirectUrl { get; set; }

    [JsonPropertyName("authUrl")]
    public string? AuthUrl { get; set; }

    [JsonPropertyName("tokenUrl")]
    public string? TokenUrl { get; set; }

    [JsonPropertyName("scope")]
    public string? Scope { get; set; }

    [JsonPropertyName("clientId")]
    public string? ClientId { get; set; }

    [JsonPropertyName("googleClientSecret")]
    public string? GoogleClientSecret { get; set; }

    [JsonPropertyName("googleWantsRefreshToken")]
    public bool GoogleWantsRefreshToken { get; set; }

    [JsonPropertyName("certificatePriorities")]
    public List<CertificatePrioritiesContract>? CertificatePriorities { get; set; }

    [JsonPropertyName("certificateSanType")]
    public string? CertificateSanType { get; set; }

    public override string ToString() => $"Name: {Name}, Type: {Type}";
}
