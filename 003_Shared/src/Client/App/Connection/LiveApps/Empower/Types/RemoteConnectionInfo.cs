/*
 * Describes a remote connection target read from JSON with snake_case names, with a check that the
 * host and port are usable.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    public class RemoteConnectionInfo
    {
        [JsonPropertyName("host")]
        public required string Host { get; set; }

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("require_login_credentials")]
        public bool RequireLoginCredentials { get; set; }

        [JsonPropertyName("session_recording")]
        public bool SessionRecording { get; set; }

        [JsonPropertyName("disclosure_message")]
        public string DisclosureMessage { get; set; }

        /// <summary>
        /// Valid only with a non-empty host and a port from 1 to 65535; a port absent from the JSON
        /// stays 0 and fails.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrEmpty(Host))
            {
                return false;
            }

            int port = Port;

            return 0 < port && port <= 65535;
        }
    }
}
