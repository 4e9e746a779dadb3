/*
 * User action response carrying an MFA PIN beside the action id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondMfaContract : UserActionContract
{
    [JsonPropertyName("pin")] public string? Pin;
}
