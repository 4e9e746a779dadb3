/*
 * Payload with a URL and an autoLogin flag, which is false when absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class UrlContract
{
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("autoLogin")] public bool AutoLogin { get; set; }
}
