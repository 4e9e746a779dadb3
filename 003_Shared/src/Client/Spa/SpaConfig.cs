using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// Single packet authorization key of a controller or site: Name identifies the key, Key holds
/// it. Compared by value, so two profiles with the same key match.
/// </summary>
public record SpaConfig
{
    /// <summary>
    /// Name of the SPA key that is built into the appliances; used when a profile brings none.
    /// </summary>
    private const string BuiltInName = "builtin";

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("key")]
    public string? Key { get; set; }

    /// <summary>
    /// Names the built-in SPA key; it carries no key material.
    /// </summary>
    public static SpaConfig BuiltIn() => new() { Name = BuiltInName };

    /// <summary>
    /// SPA runs over UDP and TCP when a key is set, and is off otherwise.
    /// </summary>
    public SpaConfigWithMode ToSpaConfig() =>
        new(string.IsNullOrEmpty(Key) ? SpaConfigWithMode.ModeNone : SpaConfigWithMode.ModeUdpTcp, Name, Key);

    /// <summary>
    /// The key stays out of logs.
    /// </summary>
    public override string ToString() => $"Name: {Name}";
}
