using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Password expiry notice in the authentication reply; Expires stays the text received.
/// </summary>
public class PasswordWarningContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("expires")]
    public string Expires { get; set; } = "";
}
