using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// A link the UI opens; the live app instance, when set, names the UI that asked for it.
/// </summary>
public class WeblinkContract
{
    [JsonPropertyName("url")] public string? Url { get; set; }

    [JsonPropertyName("liveAppInstance")] public Guid? LiveAppInstance { get; set; }
}
