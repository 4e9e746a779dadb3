/*
 * This JSON contract holds a claims token's id, distinguished name, expiry string and a free-form
 * claims map.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class ClaimsTokenContract
{
    [JsonPropertyName("tokenId")]
    public string TokenId { get; set; } = "";

    [JsonPropertyName("distinguishedName")]
    public string DistinguishedName { get; set; } = "";

    [JsonPropertyName("expires")]
    public string Expires { get; set; } = "";

    /// <summary>
    /// Values are typed object, so System.Text.Json fills them with JsonElement instances that
    /// callers must inspect themselves.
    /// </summary>
    [JsonPropertyName("plainClaims")]
    public Dictionary<string, object> PlainClaims { get; set; } = new();

    public override string ToString() =>
        $"TokenId: {TokenId}, DistinguishedName: {DistinguishedName}, Expires: {Expires}, PlainClaims: {PlainClaims}";
}
