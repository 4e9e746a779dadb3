using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// One site as the status request of the configurator reports it.
/// </summary>
public class SiteDetails
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("connected")]
    public bool Connected { get; init; }

    [JsonPropertyName("gateway")]
    public string? Gateway { get; init; }

    [JsonPropertyName("entitlements")]
    public List<string>? Entitlements { get; init; }
}
