using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Common body of the controller's error replies.
/// </summary>
public class RestErrorContract
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
