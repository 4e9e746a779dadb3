/*
 * Init-only JSON block held by LoginDataContract.LoginView. Booleans stay false and strings and
 * nested contracts stay null unless the object initializer sets them.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// What the login view shows for the pending login action.
/// </summary>
public class LoginViewContract
{
    [JsonPropertyName("type")] public string? Type { get; init; }

    [JsonPropertyName("rememberMe")] public bool RememberMe { get; init; }

    [JsonPropertyName("certificateLogin")] public CertificateLoginContract? CertificateLogin { get; init; }

    [JsonPropertyName("externalProcessing")] public bool ExternalProcessing { get; init; }

    /// <summary>
    /// Reuses ErrorContract, so an external sign-in error is sent as a code and message pair.
    /// </summary>
    [JsonPropertyName("externalError")] public ErrorContract? ExternalError { get; init; }

    [JsonPropertyName("logoutMessage")] public string? LogoutMessage { get; init; }

    /// <summary>
    /// A plain flag; the stored credentials themselves are not part of this contract.
    /// </summary>
    [JsonPropertyName("useStoredCredentials")] public bool UseStoredCredentials { get; init; }

    [JsonPropertyName("provider")] public string? Provider { get; init; }

    [JsonPropertyName("username")] public string? Username { get; init; }

    [JsonPropertyName("autoLoginOngoing")] public bool AutoLoginOngoing { get; init; }
}
