using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.CommonTypes;

/// <summary>
/// Request body of unreachable-sites: the site names, and the same sites with their ids.
/// </summary>
public class UnreachableSitesContract
{
    [JsonPropertyName("sites")]
    public List<string> Sites { get; init; } = [];

    [JsonPropertyName("siteEntries")]
    public List<SiteIdentifier> SiteEntries { get; init; } = [];

    [JsonPropertyName("version")]
    public int? Version { get; init; }
}
