using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// A toast the UI shows, serialized by enum name.
/// </summary>
public class ToastNotificationContract
{
    [JsonPropertyName("success")] public bool Success { get; set; }

    [JsonPropertyName("notificationType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ToastNotificationType NotificationType { get; set; }
}
