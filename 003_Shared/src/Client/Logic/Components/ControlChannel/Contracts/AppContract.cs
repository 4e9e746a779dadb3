using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// One entitlement's app as sent in app-update; AppDatas, when not empty, wins over AppData.
/// </summary>
public class AppContract
{
    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("appData")]
    public AppDataContract? AppData { get; set; }

    [JsonPropertyName("appDatas")]
    public List<AppDataContract>? AppDatas { get; set; }

    [JsonPropertyName("remedies")]
    public List<AppRemedyContract>? Remedies { get; set; }

    [JsonPropertyName("brokered")]
    public BrokeredContract? Brokered { get; set; }
}
