/*
 * Wraps a "plain" JSON object as a string-keyed dictionary, which CreateDeviceClaimsToken fills
 * and serializes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

public class DeviceClaimsTokenContract
{
    [JsonPropertyName("plain")]
    public Dictionary<string, object> Plain { get; set; } = new();
}
