using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Reply of the authentication calls: the claims token plus what the device must report and
/// the session settings that come with it. Lists start empty when the reply omits them.
/// </summary>
public class AuthenticationResponseContract
{
    [JsonPropertyName("claimsToken")]
    public string ClaimsToken { get; set; }

    [JsonPropertyName("onDemandClaims")]
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = [];

    [JsonPropertyName("deviceScriptChecksums")]
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = [];

    /// <summary>
    /// Signed JWTs naming the controller hosts allowed to push device scripts.
    /// </summary>
    [JsonPropertyName("verifiedDnsNamesJwts")]
    public List<string> VerifiedDnsNamesJwts { get; set; } = [];

    [JsonPropertyName("onBoardingCookie")]
    public string? OnBoardingCookie { get; set; }

    [JsonPropertyName("dnsServers")]
    public List<string> DnsServers { get; set; } = [];

    [JsonPropertyName("dnsSearchDomains")]
    public List<string> DnsSearchDomains { get; set; } = [];

    [JsonPropertyName("blockLocalDnsRequests")]
    public bool BlockLocalDnsRequests { get; set; }

    [JsonPropertyName("enforceWindowsNetworkProfileAsDomain")]
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }

    [JsonPropertyName("passwordWarning")]
    public PasswordWarningContract? PasswordWarning { get; set; }

    [JsonPropertyName("inactivityTimeoutMinutes")]
    public int InactivityTimeoutMinutes { get; set; }

    [JsonPropertyName("networkInactivityTimeoutEnabled")]
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}
