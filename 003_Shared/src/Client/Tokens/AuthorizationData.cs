/*
 * Holds the full authorization result the client works from: entitlement tokens, per-site
 * entitlements, ringfence rules, DNS settings, the claims token and a set of client settings, all
 * passed in once through the primary constructor and exposed as settable properties. Null lists
 * for site entitlements, ringfence rules and DNS settings become empty lists, so callers can
 * enumerate them without null checks. A null token list is kept as null. Equality considers only
 * the token list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Extensions;

namespace Shared.Client.Tokens;

public class AuthorizationData(
    List<EntitlementToken> tokens,
    List<SiteEntitlements> siteEntitlements,
    List<RingfenceRuleContract> ringfenceRules,
    bool tamperProofing,
    string clientUpdateUrl,
    bool forceClientUpdate,
    string proxyAutoConfigUrl,
    bool proxyAutoConfigPersist,
    string trustedNetworkCheckDnsSuffix,
    string messageOfTheDay,
    ClaimsToken claimsToken,
    ControllerDefinedClientSettings clientSettings,
    string helpUrl,
    ProfileSettingsContract profileSettings,
    List<DnsSettingsContract> dnsSettings,
    bool blockLocalDnsRequests)
{
    public List<EntitlementToken> Tokens { get; set; } = tokens;
    public List<SiteEntitlements> SiteEntitlements { get; set; } = siteEntitlements ?? [];
    public List<RingfenceRuleContract> RingfenceRules { get; set; } = ringfenceRules ?? [];
    public bool TamperProofing { get; set; } = tamperProofing;
    public string ClientUpdateUrl { get; set; } = clientUpdateUrl;
    public bool ForceClientUpdate { get; set; } = forceClientUpdate;
    public string ProxyAutoConfigUrl { get; set; } = proxyAutoConfigUrl;
    public bool ProxyAutoConfigPersist { get; set; } = proxyAutoConfigPersist;
    public string TrustedNetworkCheckDnsSuffix { get; set; } = trustedNetworkCheckDnsSuffix;
    public string MessageOfTheDay { get; set; } = messageOfTheDay;
    public ClaimsToken ClaimsToken { get; set; } = claimsToken;
    public ControllerDefinedClientSettings ClientSettings { get; set; } = clientSettings;
    public string HelpUrl { get; set; } = helpUrl;
    public ProfileSettingsContract ProfileSettings { get; set; } = profileSettings;
    public List<DnsSettingsContract> DnsSettings { get; set; } = dnsSettings ?? [];
    public bool BlockLocalDnsRequests { get; set; } = blockLocalDnsRequests;

    /// <summary>
    /// Tokens, SiteEntitlements, ProxyAutoConfigPersist, ClaimsToken, ClientSettings, HelpUrl and
    /// DnsSettings are left out of this text, so log lines built from it carry no token contents.
    /// </summary>
    public override string ToString() => $"RingfenceRules: {RingfenceRules.ToArrayString()}, TamperProofing: {TamperProofing}, " +
                                         $"ClientUpdateUrl: {ClientUpdateUrl}, ForceClientUpdate: {ForceClientUpdate}, " +
                                         $"ProxyAutoConfigUrl: {ProxyAutoConfigUrl}, TrustedNetworkCheckDnsSuffix: {TrustedNetworkCheckDnsSuffix}, " +
                                         $"MessageOfTheDay: {MessageOfTheDay}, {nameof(ProfileSettings)}: {ProfileSettings}, {nameof(BlockLocalDnsRequests)}: {BlockLocalDnsRequests}";

    public static bool operator ==(AuthorizationData a, AuthorizationData b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (ReferenceEquals(a, null))
            return false;
        if (ReferenceEquals(b, null))
            return false;

        // Two distinct instances are equal here only when they share the very same Tokens list
        // object; separate lists holding the same tokens give false.
        return ReferenceEquals(a.Tokens, b.Tokens);
    }

    public static bool operator !=(AuthorizationData a, AuthorizationData b) => !(a == b);

    /// <summary>
    /// This is a one-directional subset check. If a holds [t1] and b holds [t1, t2], then
    /// a.Equals(b) is true but b.Equals(a) is false. EntitlementToken defines no Equals, so
    /// Contains matches token objects by reference. An empty Tokens list returns true for any other
    /// instance.
    /// </summary>
    protected bool Equals(AuthorizationData other) => Tokens.All(other.Tokens.Contains);

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        if (obj.GetType() != this.GetType())
            return false;
        return Equals((AuthorizationData) obj);
    }

    /// <summary>
    /// Hashes the list reference rather than its contents, so instances sharing one Tokens list
    /// hash alike, in line with the == operator.
    /// </summary>
    public override int GetHashCode() => Tokens.GetHashCode();
}
