/*
 * Carries an OS notification type, written by JsonStringEnumConverter as the enum member's name
 * instead of a number.
 */
using System.Text.Json.Serialization;
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class OsNotificationContract
    {
        [JsonPropertyName("notificationType")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public OsNotificationType NotificationType { get; set; }
    }
}
