/*
 * This maps a JWT header's alg, typ and zip fields, and Zip stays at its type's default when
 * absent.
 */
using System.Text.Json.Serialization;
using System;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class JwtHeaderContract
{
    [JsonPropertyName("alg")]
    public string Algorithm { get; set; } = "";

    [JsonPropertyName("typ")]
    public string Type { get; set; } = "";

    [JsonPropertyName("zip")]
    public Zip Zip { get; set; }
}
