using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The gateway's request to upload the client logs under Id for Hostname.
/// </summary>
public class SendLogsContract
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("hostname")]
    public string? Hostname { get; set; }
}
