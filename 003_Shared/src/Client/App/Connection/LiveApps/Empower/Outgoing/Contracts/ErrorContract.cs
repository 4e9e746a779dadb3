using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Error code and text of a failed action, as shown by the UI.
/// </summary>
public class ErrorContract
{
    [JsonPropertyName("code")] public int Code { get; init; }

    [JsonPropertyName("message")] public string? Message { get; init; }
}
