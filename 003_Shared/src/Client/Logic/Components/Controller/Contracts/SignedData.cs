using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Proof of certificate possession: Data signed with the certificate's private key.
/// </summary>
public class SignedData
{
    [JsonPropertyName("data")]
    public string? Data { get; init; }

    [JsonPropertyName("certificate")]
    public string? Certificate { get; init; }

    [JsonPropertyName("signature")]
    public string? Signature { get; init; }
}
