/*
 * JSON shape with an expiration time and lists of names and hashes; both lists stay empty when
 * their property is missing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

public class VerifiedDnsNamesContract
{
    [JsonPropertyName("expiration")]
    public DateTime Expiration { get; set; }
    [JsonPropertyName("names")]
    public List<string> Names { get; set; } = [];
    [JsonPropertyName("hashes")]
    public List<string> Hashes { get; set; } = [];
}
