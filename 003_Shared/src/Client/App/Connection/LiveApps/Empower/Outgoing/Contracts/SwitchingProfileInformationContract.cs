/*
 * Reports a profile switching status with a timestamp; the DateTimeOffset keeps its UTC offset
 * when serialized.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class SwitchingProfileInformationContract
    {
        [JsonPropertyName("switchingStatus")]
        public ProfileSwitching SwitchingStatus { get; set; }

        [JsonPropertyName("timestamp")]
        public DateTimeOffset Timestamp { get; set; }
    }
}
