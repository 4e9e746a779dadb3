/*
 * User action response carrying a password along with the action id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondCredentialsContract : UserActionContract
{
    [JsonPropertyName("password")] public string? Password { get; set; }
}
