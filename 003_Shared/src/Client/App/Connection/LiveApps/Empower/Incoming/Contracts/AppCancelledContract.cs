/*
 * Payload carrying the id of a cancelled app, read from the JSON field id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class AppCancelledContract
{
    [JsonPropertyName("id")] public string? Id { get; set; }
}
