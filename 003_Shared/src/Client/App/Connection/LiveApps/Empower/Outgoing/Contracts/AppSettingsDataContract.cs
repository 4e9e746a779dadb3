/*
 * The settings block of the model pushed to the UI. EmpowerOutgoingContractLogic fills it anew
 * from the app settings each time it builds the model.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Local client settings as the UI shows them.
/// </summary>
public class AppSettingsDataContract
{
    [JsonPropertyName("autoStart")] public bool AutoStart { get; init; }

    [JsonPropertyName("autoSaml")] public bool AutoSaml { get; init; }

    [JsonPropertyName("pinCaching")] public bool PinCaching { get; init; }

    [JsonPropertyName("isMultiUser")] public bool IsMultiUser { get; init; }

    [JsonPropertyName("noIntroMessage")] public bool NoIntroMessage { get; init; }

    /// <summary>
    /// The client type's enum name, as produced by ToString.
    /// </summary>
    [JsonPropertyName("clientType")] public string? ClientType { get; init; }

    [JsonPropertyName("updateClientData")] public UpdateClientData? UpdateClientData { get; init; }

    /// <summary>
    /// Null when the settings hold no profile switch; otherwise a new contract copying its status
    /// and timestamp.
    /// </summary>
    [JsonPropertyName("lastProfileSwitch")] public SwitchingProfileInformationContract? LastProfileSwitch { get; init; }
}
