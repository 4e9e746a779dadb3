/*
 * Login-view data sent to the UI, combining the shared setup block with the login-view and MFA
 * parts.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// View data of the login view.
/// </summary>
public class LoginDataContract
{
    [JsonPropertyName("setup")] public SetupContract? Setup { get; init; }

    [JsonPropertyName("loginView")] public LoginViewContract? LoginView { get; init; }

    [JsonPropertyName("mfa")] public MfaContract? Mfa { get; init; }
}
