/*
 * One profile within a group, as JSON with its id, name and weight; Weight is unsigned, so it
 * cannot be negative.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class ProfileGroupInformation
    {
        [JsonPropertyName("profileId")]
        public string ProfileId { get; set; }

        [JsonPropertyName("profileName")]
        public string ProfileName { get; set; }

        [JsonPropertyName("weight")]
        public uint Weight { get; set; }
    }
}
