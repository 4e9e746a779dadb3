using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Certificates offered for sign-in, the chosen one and the PIN state.
/// </summary>
public class CertificateLoginContract
{
    [JsonPropertyName("certificates")] public List<CertificateContract>? Certificates { get; init; }

    [JsonPropertyName("selectedCertificate")] public CertificateContract? SelectedCertificate { get; init; }

    [JsonPropertyName("requirePin")] public bool RequirePin { get; init; }

    [JsonPropertyName("pin")] public string? Pin { get; init; }
}
