/*
 * Holds the data that arrives with a claims token: on-demand claims, device script checksums,
 * onboarding cookie, DNS servers and search domains, the DNS blocking and network profile flags, a
 * password warning and inactivity timeout settings. The constructor stores each argument as given,
 * with no copying or null checks.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/*
 * Contains all info about token and claims. As soon as you get a claims token you also have the other relevant contents like entitlements, claims,
 * dns servers, etc.
 */
public class AuthenticationData
{
    public AuthenticationData(ClaimsToken claimsToken, List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
                              string onBoardingCookie, List<string> dnsServers, List<string> dnsSearchDomains, bool blockLocalDnsRequests,
                              bool enforceWindowsNetworkProfileAsDomain, PasswordWarningContract passwordWarning,
                              int inactivityTimeoutMinutes, bool networkInactivityTimeoutEnabled)
    {
        ClaimsToken = claimsToken;
        OnDemandClaims = onDemandClaims;
        DeviceScriptChecksums = deviceScriptChecksums;
        OnBoardingCookie = onBoardingCookie;
        DnsServers = dnsServers;
        DnsSearchDomains = dnsSearchDomains;
        BlockLocalDnsRequests = blockLocalDnsRequests;
        EnforceWindowsNetworkProfileAsDomain = enforceWindowsNetworkProfileAsDomain;
        PasswordWarning = passwordWarning;
        InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        NetworkInactivityTimeoutEnabled = networkInactivityTimeoutEnabled;
    }

    /// <summary>
    /// The only settable property, so a new claims token can replace the old one while the rest
    /// stays as constructed.
    /// </summary>
    public ClaimsToken ClaimsToken { get; set; }
    /// <summary>
    /// The property is read-only, but the list is the caller's own instance and can still be
    /// changed in place.
    /// </summary>
    public List<OnDemandClaimContract> OnDemandClaims { get; }
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }
    public string OnBoardingCookie { get; }
    public List<string> DnsServers { get; }
    public List<string> DnsSearchDomains { get; }
    public bool BlockLocalDnsRequests { get; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; }
    public PasswordWarningContract PasswordWarning { get; }
    public int InactivityTimeoutMinutes { get; }
    public bool NetworkInactivityTimeoutEnabled { get; }
}
