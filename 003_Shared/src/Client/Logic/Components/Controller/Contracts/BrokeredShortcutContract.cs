using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The app shortcut shown for a brokered entitlement.
/// </summary>
public class BrokeredShortcutContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("groupName")]
    public string GroupName { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("colorCode")]
    public int ColorCode { get; set; }
}
