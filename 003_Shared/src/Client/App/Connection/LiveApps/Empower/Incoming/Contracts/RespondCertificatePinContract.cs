/*
 * User action response carrying a certificate PIN along with the action id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondCertificatePinContract : UserActionContract
{
    [JsonPropertyName("pin")] public string? Pin { get; set; }
}
