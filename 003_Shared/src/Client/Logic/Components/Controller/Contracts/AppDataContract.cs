/*
 * JSON shape of one app shortcut; the text fields stay null when omitted, so callers check them
 * for null.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One shortcut of an app sent in app-update.
/// </summary>
public class AppDataContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("groupName")]
    public string? GroupName { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>
    /// An integer code that is 0 when the field is missing.
    /// </summary>
    [JsonPropertyName("colorCode")]
    public int ColorCode { get; set; }
}
