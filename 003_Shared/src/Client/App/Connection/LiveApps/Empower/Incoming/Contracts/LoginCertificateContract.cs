/*
 * Certificate login payload: a thumbprint, a PIN, and flags to cancel the PIN prompt or to
 * refresh; the flags default to false when absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCertificateContract : LoginContract
{
    [JsonPropertyName("thumbprint")] public string? Thumbprint { get; set; }
    [JsonPropertyName("pin")] public string? Pin { get; set; }
    [JsonPropertyName("cancelPin")] public bool CancelPin { get; set; }
    [JsonPropertyName("refresh")] public bool Refresh { get; set; }
}
