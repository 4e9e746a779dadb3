/*
 * Base payload for user action requests, carrying the action id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class UserActionContract
{
    [JsonPropertyName("id")] public string? Id { get; set; }
}
