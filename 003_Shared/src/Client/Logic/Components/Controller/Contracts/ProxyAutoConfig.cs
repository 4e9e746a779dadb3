using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// PAC file the client should set; Persist keeps it after sign-out.
/// </summary>
public class ProxyAutoConfig
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("persist")]
    public bool Persist { get; set; }
}
