/*
 * Contract for client settings serialized as JSON. Many members have default bodies that return
 * fixed values and discard writes, so an implementation overrides only what it supports. It also
 * handles managed app config, a flat JSON object parsed to strings: the controller link list and
 * the external-authentication flag are read from it, and its keys without the ag_ prefix become
 * device claims. Confirmed messages of the day are kept as a JSON object string that maps each
 * collective to its message.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Utility.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    /// <summary>
    /// Keys looked up in the managed app config; each begins with ag_, the prefix that
    /// ManagedAppConfigDeviceClaims leaves out of the claims.
    /// </summary>
    public static string ManagedAppConfigMainKey = "ag_config";
    public static string ManagedAppConfigControllerUrl = "ag_url";
    public static string ManagedAppConfigUseSafariForAuthentication = "ag_use_safari_for_external_authentication";
    /// <summary>
    /// Where an implementation keeps the default bodies, writes are lost; for example, assigning
    /// DefaultProfiles leaves later reads returning null.
    /// </summary>
    [JsonPropertyName("IsWeb")] public bool IsWeb => false;
    [JsonPropertyName("IsService")] public bool IsService => false;
    [JsonPropertyName("DefaultRememberMe")] public bool DefaultRememberMe => false;
    [JsonPropertyName("DefaultProfiles")] public List<string>? DefaultProfiles { get => null; set { } }

    bool UseSafariForAuthentication { get => false; set { } }

    [JsonPropertyName("PinCaching")] public bool PinCaching { get => false; set { } }

    [JsonPropertyName("TimeoutSettings")] TimeoutSettings TimeoutSettings { get; }

    bool AreScriptsDisabled => false;

    [JsonPropertyName("ControllerUrl")] Uri? ControllerUrl { get; set; }

    string? PreferredAuthenticationCertificateName => null;

    [JsonPropertyName("ScriptsPath")] string? ScriptsPath { get; }

    [JsonPropertyName("AutoStart")] bool AutoStart { get; set; }

    [JsonPropertyName("AutoSaml")] bool AutoSaml { get; set; }

    [JsonPropertyName("ManagedAppConfig")]
    public string? ManagedAppConfig { get => null; set { } }

    [JsonPropertyName("HasPendingVersionUpdate")]
    bool HasPendingVersionUpdate { get; set; }

    [JsonPropertyName("HasUserApproval")] bool HasUserApproval { get; set; }
    [JsonPropertyName("Profile")] string? Profile { get; set; }

    [JsonPropertyName("UiControllerSettings")]
    public UiControllerSettingsContract? UiControllerSettings { get => null; set { } }

    [JsonPropertyName("ProfilesControlledByAdminCollectives")]
    IReadOnlyList<string>? ProfilesControlledByAdminCollectives { get; set; }

    public bool NoIntroMessage { get => false; set { } }
    public bool ProtectionProfileMode => false;
    public string? ConfirmedMessageOfTheDay { get => null; set { } }

    void Wipe();

    /// <summary>
    /// Values are read as JsonElement and turned into text by ToString, so strings come out
    /// unquoted and other values as their JSON text; a null result from the serializer gives an
    /// empty dictionary. Example: {"ag_url":"a;b","n":5} gives ag_url mapped to a;b and n mapped to
    /// 5.
    /// </summary>
    public static Dictionary<string, string?> ParseManagedAppConfig(string json)
    {
        return (Serializer.ToObject<Dictionary<string, System.Text.Json.JsonElement>>(json) ?? [])
            .ToDictionary(kv => kv.Key, kv => (string?)kv.Value.ToString());
    }

    Dictionary<string, object?> ManagedAppConfigDeviceClaims()
    {
        Dictionary<string, object?> deviceClaimsFromManagedAppConfig = [];
        // With no stored config the result is empty; only FormatException is caught here, so any
        // other parse exception reaches the caller.
        if (ManagedAppConfig is { } config && !string.IsNullOrEmpty(config))
        {
            try
            {
                var appConfig = ParseManagedAppConfig(config);
                if (appConfig?.Keys is { })
                {
                    foreach (var key in appConfig!.Keys)
                    {
                        // Theses are already provided by the server, so we don't need to send them back in the device claims
                        if (!key.StartsWith("ag_", StringComparison.InvariantCulture))
                        {
                            // The prefix test is case-sensitive, so a key such as AG_x is added as
                            // a claim while ag_url is not.
                            deviceClaimsFromManagedAppConfig.Add(key, appConfig[key]);
                        }
                    }
                }
            }
            catch (FormatException e)
            {
                Debug.Log.Error($"Error while loading managed app config: {e}");
            }
        }

        return deviceClaimsFromManagedAppConfig;
    }

    void ProcessManagedAppConfig(string? provisionedConfig, bool enforced = false)
    {
        try
        {
            if (string.IsNullOrEmpty(provisionedConfig))
            {
                Debug.Log.Info("No managed app config found.");
                return;
            }

            Debug.Log.Info("Found managed app config.");

            // Unless enforced is set, a config equal to the stored ManagedAppConfig is skipped;
            // with the default property, which reads null, every non-empty config is processed
            // again.
            if (!enforced && provisionedConfig == ManagedAppConfig)
            {
                return; // no changes
            }

            Dictionary<string, string?> appConfig = ParseManagedAppConfig(provisionedConfig);

            Debug.Log.Info($"App config keys: {string.Join(", ", appConfig.Keys)}");

            // True only for a value equal to true, ignoring case; a value that is missing, empty
            // or anything else, such as 1, sets the flag to false.
            UseSafariForAuthentication = appConfig.TryGetValue(ManagedAppConfigUseSafariForAuthentication, out string? useSafari)
                                         && !string.IsNullOrEmpty(useSafari)
                                         && useSafari.Equals("true", StringComparison.OrdinalIgnoreCase);

            if (appConfig.TryGetValue(ManagedAppConfigControllerUrl, out string? controllerUrl) && !string.IsNullOrEmpty(controllerUrl))
            {
                // Links are separated by semicolons, so a;b becomes two default profiles; without
                // the key, DefaultProfiles keeps its previous value.
                DefaultProfiles = controllerUrl.Split(';').ToList();
                Debug.Log.Info($"Found managed profile links: {string.Join(", ", DefaultProfiles.Select(LogPackageHandler.TruncateProfileLink))}");
            }

            // ManagedAppConfig is set last, so a config that throws before this point is not
            // recorded and is processed again on the next call.
            ControllerUrl = null;
            ManagedAppConfig = provisionedConfig;
        }
        catch (Exception e)
        {
            // Any failure is logged and swallowed; assignments made earlier in the same pass stay
            // in place.
            Debug.Log.Error($"Invalid managed app config: {e}");
        }
    }

    /// <summary>
    /// Blank currentJson starts an empty map; key is set to value, replacing any earlier entry, and
    /// the map is returned as JSON. Example: {"c1":"old"} with key c1 and value new gives
    /// {"c1":"new"}.
    /// </summary>
    string AddOrUpdateSetting(string? currentJson, string key, string value)
    {
        Dictionary<string, string?> hashMap = !string.IsNullOrWhiteSpace(currentJson)
            ? Serializer.ToObject<Dictionary<string, string?>>(currentJson) ?? []
            : [];

        if (hashMap.TryGetValue(key, out _))
        {
            hashMap[key] = value;
        }
        else
        {
            hashMap.TryAdd(key, value);
        }

        return Serializer.ToJson(hashMap);
    }

    void AddOrUpdateConfirmedMessageOfTheDay(string? collective, string? message)
    {
        string? json = ConfirmedMessageOfTheDay;
        // A null collective or a null message clears the whole stored map rather than one entry.
        ConfirmedMessageOfTheDay = collective == null || message == null ? null : AddOrUpdateSetting(json, collective, message);
    }

    bool IsConfirmedMessageOfTheDay(string? collective, string? message)
    {
        string? json = ConfirmedMessageOfTheDay;
        Dictionary<string, string?>? hashMap = string.IsNullOrWhiteSpace(json) ? null : Serializer.ToObject<Dictionary<string, string?>>(json);
        // True only when the collective has an entry exactly equal to message; a blank store or a
        // null collective gives false.
        return collective != null && hashMap?.TryGetValue(collective, out string? confirmedMessage) == true && message == confirmedMessage;
    }
}
