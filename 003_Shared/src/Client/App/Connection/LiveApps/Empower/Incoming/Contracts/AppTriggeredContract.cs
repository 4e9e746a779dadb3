/*
 * Triggered-app payload: an id plus an optional live app instance Guid, both null when absent.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class AppTriggeredContract
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("liveAppInstance")] public Guid? LiveAppInstance { get; set; }
}
