using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A downloaded device script; File arrives base64-encoded and is decoded to bytes.
/// </summary>
public class DeviceScriptFileContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("file")]
    public byte[]? File { get; set; }

    /// <summary>
    /// The file content is left out of logs.
    /// </summary>
    public override string ToString() => $"Name: {Name}, Filename: {Filename}, Size: {File?.Length}";
}
