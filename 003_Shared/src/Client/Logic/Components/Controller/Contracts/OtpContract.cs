/*
 * Body of an OTP submission. Subclass constructors replace the default Type, and ToString leaves
 * out the Otp value so it does not appear in logs.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpContract
{
    /// <summary>
    /// System.Text.Json skips the non-public setter when deserializing, so only constructors set
    /// Type.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; protected set; }

    [JsonPropertyName("otp")]
    public string Otp { get; set; } = "";

    [JsonPropertyName("claimSuffix")]
    public string ClaimSuffix { get; set; } = "";
    
    [JsonPropertyName("providerId")]
    public Guid ProviderId { get; set; }

    public OtpContract()
    {
        Type = "DefaultTimeBased";
    }

    public override string ToString()
    {
        return $"Type: {Type}, ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}";
    }
}
