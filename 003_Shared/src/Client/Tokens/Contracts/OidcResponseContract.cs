using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// Token endpoint answer of an OpenID Connect provider (authorization code or refresh token
/// grant); a provider may leave out the id or refresh token.
/// </summary>
public class OidcResponseContract
{
    [JsonPropertyName("id_token")]
    public string? IdToken { get; set; }

    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }
}
