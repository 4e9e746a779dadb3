using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Body of POST /authentication/enter-password: one of password, SAML response, ID token or signed
/// data, scoped to the claim suffix and provider of the remedy.
/// </summary>
public class EnterPasswordContract
{
    [JsonPropertyName("claimSuffix")]
    public string? ClaimSuffix { get; init; }

    [JsonPropertyName("providerId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProviderId { get; init; }

    [JsonPropertyName("password")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Password { get; init; }

    [JsonPropertyName("samlResponse")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SamlResponse { get; init; }

    [JsonPropertyName("idToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IdToken { get; init; }

    [JsonPropertyName("signedData")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SignedData? SignedData { get; init; }
}
