/*
 * Defines the JSON shapes that DpApiStorage encrypts. Each wraps one string-to-string dictionary
 * and differs only in the JSON property name it is serialized under.
 */
#nullable enable
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.SettingsManagement.DpApi
{
    public class ProfileConfigurationsContract : IDpApiDictionary
    {
        [JsonPropertyName("profileConfigurations")]
        public IDictionary<string, string> Dictionary { get; set; }
    }
    public class RefreshTokensContract : IDpApiDictionary
    {
        [JsonPropertyName("refreshTokens")]
        public IDictionary<string, string> Dictionary { get; set; }
    }
    public class ProfilesDataContract : IDpApiDictionary
    {
        [JsonPropertyName("profiles")]
        public IDictionary<string, string> Dictionary { get; set; }
    }
}
