using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A device script the controller expects on the device, with the SHA-256 of its content.
/// </summary>
public class DeviceScriptChecksumContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("checksumSha256")]
    public string? ChecksumSha256 { get; set; }

    public override string ToString() => $"Name: {Name}, Filename: {Filename}, ChecksumSha256: {ChecksumSha256}";
}
