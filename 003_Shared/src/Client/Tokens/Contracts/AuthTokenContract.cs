using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// Tokens sent to the controller (base64 in the bearer header) and to a gateway (login and
/// update-tokens); the untrusted claims token carries the device claims.
/// </summary>
public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("version")]
    public int? Version { get; set; }

    [JsonPropertyName("claimsToken")]
    public string? ClaimsToken { get; init; }

    [JsonPropertyName("untrustedClaimsToken")]
    public string? UntrustedClaimsToken { get; init; }

    [JsonPropertyName("entitlementToken")]
    public string? EntitlementToken { get; init; }
}
