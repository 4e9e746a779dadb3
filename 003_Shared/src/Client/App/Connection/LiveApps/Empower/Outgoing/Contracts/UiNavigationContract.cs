/*
 * Carries a UI navigation type, written by JsonStringEnumConverter as the enum member's name
 * instead of a number.
 */
using System.Text.Json.Serialization;
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class UiNavigationContract
    {
        [JsonPropertyName("navigationType")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public UiNavigationType NavigationType { get; set; }
    }
}
