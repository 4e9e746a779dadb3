/*
 * JSON request body for configuring the client, with each setting bound to a fixed lowercase-first
 * property name through System.Text.Json. Every value arrives as a string, including the log
 * level.
 */
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class ConfigurationContract
    {
        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        [JsonPropertyName("profileLink")]
        public string ProfileLink { get; set; }

        /// <summary>
        /// The JSON name says certificate name, but the value is used as a file path when the
        /// certificate is stored.
        /// </summary>
        [JsonPropertyName("authenticationCertificateName")]
        public string AuthenticationCertificatePath { get; set; }

        [JsonPropertyName("authenticationCertificatePassword")]
        public string AuthenticationCertificatePassword { get; set; }

        [JsonPropertyName("localComputerCertificateName")]
        public string LocalComputerCertificateName { get; set; }

        [JsonPropertyName("logLevel")]
        public string LogLevel { get; set; }

        /// <summary>
        /// True only when every property is null. An empty string counts as present, so
        /// {"username":""} is not empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return Username == null &&
                    Password == null &&
                    ProfileLink == null &&
                    AuthenticationCertificatePath == null &&
                    AuthenticationCertificatePassword == null &&
                    LocalComputerCertificateName == null &&
                    LogLevel == null;
            }
        }
    }
}
