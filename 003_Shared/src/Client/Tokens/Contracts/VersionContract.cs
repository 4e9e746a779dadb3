/*
 * Maps a JSON "version" property to an integer, which is zero when absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

public class VersionContract
{
    [JsonPropertyName("version")]
    public int Version { get; set; }
}
