using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// One remedy action sent by the gateway; Type names the kind ("display-message",
/// "otp-authentication", "password-authentication", "reason").
/// </summary>
public class RemedyContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; } = "";

    [JsonPropertyName("claimSuffix")]
    public string? ClaimSuffix { get; set; }

    /// <summary>
    /// Guid.Empty when absent.
    /// </summary>
    [JsonPropertyName("providerId")]
    public Guid ProviderId { get; set; }
}
