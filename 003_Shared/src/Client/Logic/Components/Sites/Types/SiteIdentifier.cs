/*
 * A site's name and UUID as a record with value equality, under JSON keys name and uuid.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

public record SiteIdentifier(string Name, string Uuid)
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = Name;

    [JsonPropertyName("uuid")]
    public string Uuid { get; init; } = Uuid;
}
