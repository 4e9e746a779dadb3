/*
 * JSON shape of a brokered connection: protocol, host and port, whether the session is recorded
 * and the disclosure text that goes with it, whether credentials are injected, the siteMagic IPv4
 * and IPv6 strings and an entitlement id. Members missing from the JSON keep their defaults: null
 * strings, false flags and a port of 0.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class BrokeredContract
{
    [JsonPropertyName("protocol")]
    public string? Protocol { get; set; }
    [JsonPropertyName("host")]
    public string? Host { get; set; }
    [JsonPropertyName("port")]
    public int Port { get; set; }
    [JsonPropertyName("sessionRecording")]
    public bool SessionRecording { get; set; }
    [JsonPropertyName("disclosureMessage")]
    public string? DisclosureMessage { get; set; }
    [JsonPropertyName("credentialsInjected")]
    public bool CredentialsInjected { get; set; }
    [JsonPropertyName("siteMagicIpv4")]
    public string? SiteMagicIpv4 { get; set; }
    [JsonPropertyName("siteMagicIpv6")]
    public string? SiteMagicIpv6 { get; set; }
    [JsonPropertyName("entitlementId")]
    public string? EntitlementId { get; set; }
}
