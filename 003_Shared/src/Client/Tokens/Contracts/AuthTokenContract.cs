using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// Tokens sent to the controller (base64 in the bearer header) and to a gateway (login and
/// update-tokens), e.g. {"ClaimsToken":"x"}: the declared names, unset members left out; the untrusted
/// claims token carries the device claims.
/// </summary>
public class AuthTokenContract : IGatewayContract
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Version { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClaimsToken { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UntrustedClaimsToken { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EntitlementToken { get; init; }
}
