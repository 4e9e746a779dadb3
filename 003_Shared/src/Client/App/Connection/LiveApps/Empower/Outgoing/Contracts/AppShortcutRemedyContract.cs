/*
 * Init-only JSON item of AppShortcutContract.Remedies. Its values are fixed once the object
 * initializer has run.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// One remedy offered for an app shortcut.
/// </summary>
public class AppShortcutRemedyContract
{
    [JsonPropertyName("name")] public string? Name { get; init; }

    [JsonPropertyName("type")] public string? Type { get; init; }

    [JsonPropertyName("active")] public bool Active { get; init; }

    [JsonPropertyName("groupId")] public string? GroupId { get; init; }
}
