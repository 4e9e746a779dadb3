/*
 * JSON shape carrying only the optional reason a session was removed.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class SessionRemovedContract
{
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}
