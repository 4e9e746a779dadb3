/*
 * JSON shape mapping each "apps" key to an app entry; null when the member is absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppsContract
{
    [JsonPropertyName("apps")]
    public Dictionary<string, AppContract>? Apps { get; set; }
}
