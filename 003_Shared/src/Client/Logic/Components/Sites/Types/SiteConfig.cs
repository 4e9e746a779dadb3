/*
 * Describes a client's site configuration as serialized JSON: certificates, the site definitions,
 * DNS settings, controllers, ringfence rules, verification switches, proxy auto-config and timing
 * values. Equality and hashing go by value, so two configurations read from the same JSON compare
 * equal even though they are different objects. Equals(object) requires the exact runtime type
 * before the field-by-field comparison, and the operators add null handling on top. ToString gives
 * a log-friendly summary that masks the client certificate.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites.Types;

public class SiteConfig
{
    public SiteConfig(List<SiteDefinition> vpns)
    {
        // Certificates start as empty strings and the DNS server, search domain and controller
        // lists start empty. PolicyDnsDomains, DnsIpRegistrations and RingfenceRules stay null
        // until set.
        ClientCertificateP12 = "";
        CaCert               = "";
        Sites                = vpns;
        // Every instance built by this constructor gets the same fixed id until the property is
        // overwritten.
        Id                   = "staticid";
        DnsServers           = new List<string>();
        DnsSearchDomains     = new List<string>();
        Controllers          = new List<string>();
    }

    [JsonPropertyName("clientp12")]
    public string? ClientCertificateP12 { get; set; }

    [JsonPropertyName("cacert")]
    public string? CaCert { get; set; }

    [JsonPropertyName("sites")]
    public List<SiteDefinition> Sites { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("dns-servers")]
    public List<string>? DnsServers { get; set; }

    [JsonPropertyName("dns-search-domains")]
    public List<string>? DnsSearchDomains { get; set; }

    [JsonPropertyName("policy-dns-domains")]
    public List<string>? PolicyDnsDomains { get; set; }

    [JsonPropertyName("dns-ip-registrations")]
    public List<DnsIpRegistration>? DnsIpRegistrations { get; set; }

    [JsonPropertyName("controllers")]
    public List<string>? Controllers { get; set; }

    [JsonPropertyName("block-local-dns")]
    public bool BlockLocalDnsRequests { get; set; }

    [JsonPropertyName("enforce-windows-network-profile-as-domain")]
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }

    [JsonPropertyName("ringfence-rules")]
    public List<RingfenceContract>? RingfenceRules { get; set; }

    [JsonPropertyName("verify-firewall")]
    public bool VerifyFirewall { get; set; }

    [JsonPropertyName("verify-routes")]
    public bool VerifyRoutes { get; set; }

    [JsonPropertyName("verify-autoconfig-url")]
    public bool VerifyAutoConfigUrl { get; set; }

    /// <summary>
    /// Omitted from written JSON while false, which is the default.
    /// </summary>
    [JsonPropertyName("background")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Background { get; set; }

    [JsonPropertyName("proxy-autoconfig-url")]
    public string? ProxyAutoConfigUrl { get; set; }

    /// <summary>
    /// Like Background, left out of written JSON while false.
    /// </summary>
    [JsonPropertyName("proxy-autoconfig-persist")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ProxyAutoConfigUrlPersist { get; set; }

    [JsonPropertyName("override-src-ip")]
    public string? OverrideSrcIp { get; set; }

    /// <summary>
    /// Compared and hashed as a plain int; its unit is not set here.
    /// </summary>
    [JsonPropertyName("idle-timeout")]
    public int NetworkIdleTimeout { get; set; }

    [JsonPropertyName("traceparent")]
    public string? TraceParent { get; set; }
    
    [JsonPropertyName("signin-id")]
    public string? SigninId { get; set; }

    /// <summary>
    /// The certificate is printed as a single asterisk. EnforceWindowsNetworkProfileAsDomain,
    /// Background, the proxy fields, OverrideSrcIp, TraceParent and SigninId are left out of this
    /// text, though they take part in equality.
    /// </summary>
    public override string ToString()
    {
        return
            $"{nameof(ClientCertificateP12)}: *, {nameof(CaCert)}: {CaCert}, " +
            $"{nameof(Sites)}: {Sites.ToArrayString()}, {nameof(Id)}: {Id}, " +
            $"{nameof(DnsServers)}: {DnsServers.ToArrayString()}, " +
            $"{nameof(DnsSearchDomains)}: {DnsSearchDomains.ToArrayString()}, " +
            $"{nameof(PolicyDnsDomains)}: {PolicyDnsDomains.ToArrayString()}, " +
            $"{nameof(DnsIpRegistrations)}: {DnsIpRegistrations.ToArrayString()}, " +
            $"{nameof(Controllers)}: {Controllers.ToArrayString()}, " +
            $"{nameof(BlockLocalDnsRequests)}: {BlockLocalDnsRequests}, " +
            $"{nameof(RingfenceRules)}: {RingfenceRules.ToArrayString()}, " +
            $"{nameof(VerifyFirewall)}: {VerifyFirewall}, " +
            $"{nameof(VerifyRoutes)}: {VerifyRoutes}, " +
            $"{nameof(VerifyAutoConfigUrl)}: {VerifyAutoConfigUrl}, " +
            $"IdleTimeout: {NetworkIdleTimeout}";
    }

    public static bool operator ==(SiteConfig a, SiteConfig b)
    {
        // Two null references are equal here; a single null makes the result false without calling
        // Equals.
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;
        return a.Equals(b);
    }

    public static bool operator !=(SiteConfig a, SiteConfig b) { return !(a == b); }

    /// <summary>
    /// Compares every serialized field; a null list compares like an empty one, and lists are
    /// compared element by element.
    /// </summary>
    protected bool Equals(SiteConfig other)
    {
        // Each field listed here also appears in GetHashCode. A new property must be added to
        // both, or equal configurations could hash differently.
        return BlockLocalDnsRequests.Equals(other.BlockLocalDnsRequests) &&
               (RingfenceRules ?? new List<RingfenceContract>()).SequenceEqual(other.RingfenceRules ?? new List<RingfenceContract>()) &&
               ClientCertificateP12 == other.ClientCertificateP12              &&
               CaCert               == other.CaCert               &&
               Sites.SequenceEqual(other.Sites)                   &&
               Id   == other.Id      &&
               (DnsServers ?? new List<string>()).SequenceEqual(other.DnsServers ?? new List<string>()) &&
               (DnsSearchDomains                                                      ?? new List<string>()).SequenceEqual(
                   other.DnsSearchDomains ?? new List<string>()) &&
               (Controllers ?? new List<string>()).SequenceEqual(other.Controllers ?? new List<string>()) &&
               (PolicyDnsDomains ?? new List<string>()).SequenceEqual(other.PolicyDnsDomains ?? new List<string>()) &&
               (DnsIpRegistrations ?? new List<DnsIpRegistration>()).SequenceEqual(other.DnsIpRegistrations ?? new List<DnsIpRegistration>()) &&
               EnforceWindowsNetworkProfileAsDomain == other.EnforceWindowsNetworkProfileAsDomain &&
               Background == other.Background &&
               ProxyAutoConfigUrl == other.ProxyAutoConfigUrl &&
               ProxyAutoConfigUrlPersist == other.ProxyAutoConfigUrlPersist &&
               OverrideSrcIp == other.OverrideSrcIp &&
               NetworkIdleTimeout == other.NetworkIdleTimeout &&
               VerifyFirewall.Equals(other.VerifyFirewall) &&
               VerifyRoutes.Equals(other.VerifyRoutes)     &&
               VerifyAutoConfigUrl.Equals(other.VerifyAutoConfigUrl)    &&
               TraceParent == other.TraceParent &&
               SigninId == other.SigninId;
    }

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Exact type matching keeps a subclass from comparing equal to a plain SiteConfig with the
        // same fields.
        if (obj.GetType() != GetType()) return false;
        return Equals((SiteConfig)obj);
    }

    /// <summary>
    /// Hashes every serialized field; lists hash by content, a null list hashing like an empty one.
    /// The 397 multiplier spreads the fields, and unchecked lets the product wrap on overflow.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            // Seeds the hash with the certificate's hash, or 0 when it is null.
            var hashCode = ClientCertificateP12 != null ? ClientCertificateP12.GetHashCode() : 0;
            // For example, a seed of 1 and a null CaCert give 1*397 ^ 0 = 397 before the next
            // field is mixed in.
            hashCode = (hashCode * 397) ^ (CaCert != null ? CaCert.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ Sites.ContentHashCode();
            // String hashes in .NET are randomized per process, so this value is only good for
            // in-memory comparison and should not be stored.
            hashCode = (hashCode * 397) ^ Id.GetHashCode();
            hashCode = (hashCode * 397) ^ DnsServers.ContentHashCode();
            hashCode = (hashCode * 397) ^ DnsSearchDomains.ContentHashCode();
            hashCode = (hashCode * 397) ^ Controllers.ContentHashCode();
            hashCode = (hashCode * 397) ^ BlockLocalDnsRequests.GetHashCode();
            hashCode = (hashCode * 397) ^ RingfenceRules.ContentHashCode();
            hashCode = (hashCode * 397) ^ VerifyFirewall.GetHashCode();
            hashCode = (hashCode * 397) ^ VerifyRoutes.GetHashCode();
            hashCode = (hashCode * 397) ^ VerifyAutoConfigUrl.GetHashCode();
            hashCode = (hashCode * 397) ^ Background.GetHashCode();
            hashCode = (hashCode * 397) ^ (ProxyAutoConfigUrl != null ? ProxyAutoConfigUrl.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ ProxyAutoConfigUrlPersist.GetHashCode();
            hashCode = (hashCode * 397) ^ PolicyDnsDomains.ContentHashCode();
            hashCode = (hashCode * 397) ^ DnsIpRegistrations.ContentHashCode();
            hashCode = (hashCode * 397) ^ EnforceWindowsNetworkProfileAsDomain.GetHashCode();
            hashCode = (hashCode * 397) ^ (OverrideSrcIp != null ? OverrideSrcIp.GetHashCode() : 0);
            // The int is mixed in directly with no extra hashing step.
            hashCode = (hashCode * 397) ^ NetworkIdleTimeout;
            hashCode = (hashCode * 397) ^ (TraceParent != null ? TraceParent.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (SigninId != null ? SigninId.GetHashCode() : 0);
            return hashCode;
        }
    }
}
