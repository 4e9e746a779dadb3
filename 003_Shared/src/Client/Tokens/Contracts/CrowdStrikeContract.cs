/*
 * Maps a JSON document's "sub" property to a string.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;


public class CrowdStrikeContract
{
    [JsonPropertyName("sub")]
    public string Sub { get; set; }
}
