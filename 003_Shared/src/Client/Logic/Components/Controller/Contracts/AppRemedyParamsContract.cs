/*
 * The params object of an AppRemedyContract; every member stays null when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class AppRemedyParamsContract
{
    [JsonPropertyName("claimsSuffix")]
    public string? ClaimsSuffix { get; set; }

    /// <summary>
    /// Kept as text here, unlike the Guid ProviderId of RemedyContract.
    /// </summary>
    [JsonPropertyName("providerId")]
    public string? ProviderId { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string? ActionIdentifier { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
