/*
 * System information sent by a client, including a nested browser description. The browser fields
 * use explicit JSON names, while the outer payload's properties carry none, so their JSON names
 * follow the serializer's naming settings.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class BrowserInformation
{
    [JsonPropertyName("name")] public string? Name { get; set; }

    [JsonPropertyName("version")] public string? Version { get; set; }

    [JsonPropertyName("engine")] public string? Engine { get; set; }

    [JsonPropertyName("deviceType")] public string? DeviceType { get; set; }

    [JsonPropertyName("cpuArch")] public string? CpuArch { get; set; }

    [JsonPropertyName("timezone")] public string? TimeZone { get; set; }

    [JsonPropertyName("plugins")] public string[]? Plugins { get; set; }

    [JsonPropertyName("isJavaEnabled")] public bool? IsJavaEnabled { get; set; }

    /// <summary>
    /// Screen sizes are plain ints, so they read 0 when the JSON omits them, unlike the nullable
    /// fields that read null.
    /// </summary>
    [JsonPropertyName("screenWidth")] public int ScreenWidth { get; set; }

    [JsonPropertyName("screenHeight")] public int ScreenHeight { get; set; }
}

public class SetSystemInformationContract
{
    public string? Locale { get; set; }

    public string? Os { get; set; }

    public string? Version { get; set; }

    public string? DeviceId { get; set; }

    public BrowserInformation? Browser { get; set; }

    public string? Host { get; set; }
}
