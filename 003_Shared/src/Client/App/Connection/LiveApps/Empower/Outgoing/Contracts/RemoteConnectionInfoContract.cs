/*
 * Init-only JSON block carried by AppShortcutContract.RemoteConnectionInfo. The remote-session
 * push in the outgoing logic sends only a launch id, not this endpoint.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Remote-session endpoint of a brokered shortcut.
/// </summary>
public class RemoteConnectionInfoContract
{
    [JsonPropertyName("host")] public string? Host { get; init; }

    /// <summary>
    /// Port as a plain int; no range check happens here.
    /// </summary>
    [JsonPropertyName("port")] public int Port { get; init; }

    [JsonPropertyName("requireLoginCredentials")] public bool RequireLoginCredentials { get; init; }

    [JsonPropertyName("sessionRecording")] public bool SessionRecording { get; init; }

    [JsonPropertyName("disclosureMessage")] public string? DisclosureMessage { get; init; }
}
