/*
 * Credentials login payload: a username, a password that may arrive encrypted (see the credentials
 * handler), and remember-me and stored-credentials flags that are false when absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCredentialsContract : LoginContract
{
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
    [JsonPropertyName("rememberMe")] public bool RememberMe { get; set; }
    [JsonPropertyName("useStoredCredentials")] public bool UseStoredCredentials { get; set; }
}
