/*
 * Produced for the selected profile through CreateOutgoingContract and sent as
 * SetupContract.SelectedProfile. All four fields are optional strings.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// A profile as the UI names it.
/// </summary>
public class ProfileOutgoingContract
{
    [JsonPropertyName("id")] public string? Id { get; init; }

    [JsonPropertyName("name")] public string? Name { get; init; }

    [JsonPropertyName("server")] public string? Server { get; init; }

    [JsonPropertyName("identityProvider")] public string? IdentityProvider { get; init; }
}
