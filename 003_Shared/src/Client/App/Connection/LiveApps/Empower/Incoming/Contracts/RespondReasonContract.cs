/*
 * User action response carrying a reason string with the action id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondReasonContract : UserActionContract
{
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}
