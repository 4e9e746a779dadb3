/*
 * JSON shapes for VPN driver control-channel traffic: incoming messages keep the payload as an
 * unparsed JsonDocument, and outgoing ones carry any object, both alongside id and site-id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("id")]
    public string Id {  get; set; }
    [JsonPropertyName("site-id")]
    public string SiteId { get; set; }
    [JsonPropertyName("message")]
    public JsonDocument Message { get; set; }
}

public class VpnSendToContract
{
    [JsonPropertyName("id")]
    public string id {  get; set; }
    [JsonPropertyName("message")]
    public object message { get; set; }
    [JsonPropertyName("site-id")]
    public string siteId { get; set; }
}
