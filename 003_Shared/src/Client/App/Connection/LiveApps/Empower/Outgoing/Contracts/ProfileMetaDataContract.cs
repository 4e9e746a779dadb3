/*
 * Describes one profile for the outgoing JSON: its identity, session state, server, Idp, whether
 * an admin configured a setting for it, and the profiles grouped with it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class ProfileMetaDataContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("state")]
        public SessionState State { get; set; }

        [JsonPropertyName("server")]
        public string Server { get; set; }

        [JsonPropertyName("idp")]
        public string Idp { get; set; }

        /// <summary>
        /// Indicates whether a setting for this profile is configured by admin.
        /// </summary>
        [JsonPropertyName("configuredByAdmin")]
        public bool ConfiguredByAdmin { get; set; }

        /// <summary>
        /// Left null unless set; each entry carries its own id, name and weight.
        /// </summary>
        [JsonPropertyName("profilesInGroup")]
        public IList<ProfileGroupInformation> ProfilesInGroup { get; set; }
    }
}
