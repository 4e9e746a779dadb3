/*
 * Payload carrying a profile name, null when absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetProfileContract
{
    [JsonPropertyName("profile")] public string? Profile { get; set; }
}
