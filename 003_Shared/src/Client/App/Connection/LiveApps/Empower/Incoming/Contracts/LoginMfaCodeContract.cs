/*
 * Payload carrying the one-time code submitted for code-based MFA.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginMfaCodeContract
{
    [JsonPropertyName("pin")] public string? Pin { get; set; }
}
