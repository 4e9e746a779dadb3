/*
 * Holds an OIDC refresh token with its username and converts it to and from JSON. Fixed property
 * names let CreateFromJson read back what ToJsonString writes.
 */
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

public class OidcRefreshToken
{
    [JsonPropertyName("RefreshToken")]
    public string RefreshToken { get; set; }

    [JsonPropertyName("Username")]
    public string Username { get; set; }
    
    #region .ctor

    public static OidcRefreshToken CreateFromJson(string json)
    {
        // Null or empty input yields null. Otherwise a fresh instance is built, and its fields are
        // null if deserialization gives null.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        var refreshToken = Serializer.ToObject<OidcRefreshToken>(json);

        return new OidcRefreshToken
        {
            RefreshToken = refreshToken?.RefreshToken,
            Username = refreshToken?.Username
        };
    }

    public string ToJsonString()
    {
        return Serializer.ToJson(this);
    }

    #endregion
}
