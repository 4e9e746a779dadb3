/*
 * Setup block embedded in the login, connected and setup view data. CreateSetupContract fills it,
 * taking every field from Setup except ProfileSelectionOngoing and
 * CollectiveFailoverJustCompleted, which come from the model.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Profile setup state shared by every view.
/// </summary>
public class SetupContract
{
    [JsonPropertyName("created")] public bool Created { get; init; }

    [JsonPropertyName("loading")] public bool Loading { get; init; }

    [JsonPropertyName("userApproval")] public bool UserApproval { get; init; }

    [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; init; }

    /// <summary>
    /// A list copied with ToList when built, so it does not follow later changes to the setup's
    /// profile sequence.
    /// </summary>
    [JsonPropertyName("profiles")] public List<ProfileMetaDataContract>? Profiles { get; init; }

    [JsonPropertyName("selectedProfile")] public ProfileOutgoingContract? SelectedProfile { get; init; }

    [JsonPropertyName("profileSelectionOngoing")] public bool ProfileSelectionOngoing { get; init; }

    [JsonPropertyName("collectiveFailoverJustCompleted")] public bool CollectiveFailoverJustCompleted { get; init; }

    [JsonPropertyName("areScriptsDisabled")] public bool AreScriptsDisabled { get; init; }
}
