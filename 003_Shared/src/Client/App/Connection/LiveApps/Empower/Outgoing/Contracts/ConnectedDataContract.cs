using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// View data of the connected views: sites, user actions and app shortcuts.
/// </summary>
public class ConnectedDataContract
{
    [JsonPropertyName("setup")] public SetupContract? Setup { get; init; }

    [JsonPropertyName("sites")] public List<SitesDataContract>? Sites { get; init; }

    [JsonPropertyName("userActions")] public List<UserActionDataContract>? UserActions { get; init; }

    [JsonPropertyName("appShortcuts")] public List<AppShortcutContract>? AppShortcuts { get; init; }
}
