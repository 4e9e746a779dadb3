/*
 * These are the JSON contracts that System.Text.Json reads the controller's authorization response
 * into. The top-level contract holds a list of sites, ringfence rules, profile, client and DNS
 * settings, and optional sections such as proxy auto-config. Each site can carry gateways,
 * connection brokers, routing and an entitlement token. JsonPropertyName maps the camelCase wire
 * names, and several C# names differ from them. Most strings and lists have initializers, so they
 * stay "" or empty when the JSON omits them. Members without an initializer stay null. The
 * ToString overrides build one-line log summaries.
 */
using Shared.Client.Logic.Components.Profiles;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class AuthorizationResponseContract
{
    [JsonPropertyName("sites")]
    public List<SiteInfoContract> Sites { get; set; } = [];

    [JsonPropertyName("ringfenceRules")]
    public List<RingfenceRuleContract> RingfenceRules { get; set; } = [];

    /// <summary>
    /// This defaults to true, so a response that omits the field keeps it on; only an explicit
    /// false in the JSON turns it off.
    /// </summary>
    [JsonPropertyName("tamperProofing")]
    public bool TamperProofing { get; set; } = true;

    [JsonPropertyName("clientUpdateUrl")]
    public string ClientUpdateUrl { get; set; }

    [JsonPropertyName("forceClientUpdate")]
    public bool ForceClientUpdate { get; set; }

    [JsonPropertyName("proxyAutoConfig")]
    public ProxyAutoConfig ProxyAutoConfig { get; set; }

    [JsonPropertyName("trustedNetworkCheck")]
    public TrustedNetworkCheck TrustedNetworkCheck { get; set; }

    [JsonPropertyName("messageOfTheDay")]
    public string MessageOfTheDay { get; set; }

    [JsonPropertyName("claimsToken")]
    public string ClaimsToken { get; set; }

    /// <summary>
    /// This is created up front, so the ProfileSettingsContract.ToString call inside ToString below
    /// has an object when the section is absent.
    /// </summary>
    [JsonPropertyName("profileSettings")]
    public ProfileSettingsContract ProfileSettings { get; set; } = new();

    [JsonPropertyName("clientSettings")]
    public ClientSettingsContract ClientSettings { get; set; }

    [JsonPropertyName("dnsSettings")]
    public List<DnsSettingsContract> DnsSettings { get; set; } = [];

    /// <summary>
    /// The property name HelpUrl does not match the wire name customClientHelpUrl, so searches for
    /// the JSON key must use the attribute value.
    /// </summary>
    [JsonPropertyName("customClientHelpUrl")]
    public string HelpUrl { get; set; }

    [JsonPropertyName("blockLocalDnsRequests")]
    public bool BlockLocalDnsRequests { get; set; }

    /// <summary>
    /// ProxyAutoConfig and TrustedNetworkCheck use ?. so a missing section prints as blank. Sites,
    /// RingfenceRules and DnsSettings are used directly and rely on their empty-list defaults.
    /// string.Join calls DnsSettingsContract.ToString for each entry, and the last part calls
    /// ProfileSettingsContract.ToString. ClaimsToken, ClientSettings and ForceClientUpdate are not
    /// printed.
    /// </summary>
    public override string ToString() =>
        $"Sites: {Sites.ToArrayString()}, RingfenceRules: {RingfenceRules.ToArrayString()}, " +
        $"TamperProofing: {TamperProofing}, ClientUpdateUrl: {ClientUpdateUrl}, " +
        $"ProxyAutoConfigUrl: {ProxyAutoConfig?.Url}, ProxyAutoConfigPersist: {ProxyAutoConfig?.Persist}, " +
        $"TrustedNetworkCheck: {TrustedNetworkCheck?.DnsSuffix}, MessageOfTheDay: {MessageOfTheDay}, " +
        $"DNSSettings: {string.Join(", ", DnsSettings)} BlockLocalDnsRequests: {BlockLocalDnsRequests}, " +
        $"HelpUrl: {HelpUrl}, {ProfileSettings}";
}

/// <summary>
/// Describes one site in the response. Its strings default to "", so consumers read empty text
/// rather than null when a field is missing.
/// </summary>
public class SiteInfoContract
{
    [JsonPropertyName("id")]
    public string SiteId { get; set; } = "";

    [JsonPropertyName("tokenVersion")]
    public int TokenVersion { get; set; }

    [JsonPropertyName("apiVersion")]
    public int ApiVersion { get; set; }

    [JsonPropertyName("name")]
    public string SiteName { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("spaKeyName")]
    public string SpaKeyName { get; set; } = "";

    [JsonPropertyName("spaKey")]
    public string SpaKey { get; set; } = "";

    [JsonPropertyName("vpnProtocol")]
    public string VpnProtocol { get; set; } = "";

    [JsonPropertyName("gateways")]
    public List<GatewayContract> Gateways { get; set; } = [];

    [JsonPropertyName("connectionBrokers")]
    public List<ConnectionBrokerContract> ConnectionBrokers { get; set; } = [];

    [JsonPropertyName("routing")]
    public RoutingContract Routing { get; set; } = new();

    /// <summary>
    /// The token is kept as a raw string, and nothing in these contracts parses it into
    /// EntitlementTokenContract.
    /// </summary>
    [JsonPropertyName("entitlementToken")]
    public string EntitlementToken { get; set; } = "";
}

/// <summary>
/// Issued and Expires are plain strings that are not parsed into dates here.
/// </summary>
public class EntitlementTokenContract
{
    [JsonPropertyName("tokenId")]
    public string TokenId { get; set; } = "";

    [JsonPropertyName("issued")]
    public string Issued { get; set; } = "";

    [JsonPropertyName("expires")]
    public string Expires { get; set; } = "";

    /// <summary>
    /// Unlike the other lists, this has no initializer and stays null when the JSON omits
    /// gatewayIds.
    /// </summary>
    [JsonPropertyName("gatewayIds")]
    public List<string> GatewayIds { get; set; }

    [JsonPropertyName("claimsTokenId")]
    public string ClaimsTokenId { get; set; } = "";

    [JsonPropertyName("allocatedIp")]
    public AllocatedIpContract AllocatedIp { get; set; } = new();

    [JsonPropertyName("entitlements")]
    public List<EntitlementContract> Entitlements { get; set; } = [];

    [JsonPropertyName("brokeredEntitlements")]
    public List<BrokeredEntitlementContract> BrokeredEntitlements { get; set; } = [];

    [JsonPropertyName("entitlementScripts")]
    public string EntitlementScripts { get; set; } = "";
}

/// <summary>
/// This carries both a single AppShortcut, which is null by default, and an AppShortcuts list,
/// which is empty by default, and either may be filled.
/// </summary>
public class EntitlementContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("conditions")]
    public List<string> Conditions { get; set; } = [];

    [JsonPropertyName("actions")]
    public List<ActionContract> Actions { get; set; } = [];

    [JsonPropertyName("appShortcut")]
    public AppShortcutContract AppShortcut { get; set; }

    [JsonPropertyName("appShortcuts")]
    public List<AppShortcutContract> AppShortcuts { get; set; } = [];

    [JsonPropertyName("primarySite")]
    public string PrimarySite { get; set; }

    [JsonPropertyName("policyNames")]
    public List<string> PolicyNames { get; set; } = [];
}

public class BrokeredEntitlementContract
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    /// <summary>
    /// The port defaults to 22 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("port")] 
    public int Port { get; set; } = 22;

    [JsonPropertyName("recordingEnabled")]
    public bool RecordingEnabled { get; set; }

    [JsonPropertyName("appShortcut")]
    public BrokeredShortcutContract AppShortcut { get; set; } = new();

    [JsonPropertyName("disclosureMessage")]
    public string DisclosureMessage { get; set; }

    [JsonPropertyName("conditions")]
    public List<string> Conditions { get; set; } = [];

    [JsonPropertyName("credentials")]
    public string Credentials { get; set; }

    [JsonPropertyName("primarySite")]
    public string PrimarySite { get; set; }

    [JsonPropertyName("policyNames")]
    public List<string> PolicyNames { get; set; } = [];

    /// <summary>
    /// With Name "db" and PrimarySite "siteA" this returns "db (fallback for siteA)". A null
    /// PrimarySite returns just "db", but an empty string still adds " (fallback for )".
    /// </summary>
    public string ToLogString()
    {
        string suffix = PrimarySite != null ? " (fallback for " + PrimarySite + ")" : "";
        return Name + suffix;
    }
}

/// <summary>
/// Both addresses have no default and are null when absent.
/// </summary>
public class AllocatedIpContract
{
    [JsonPropertyName("v4")]
    public string V4 { get; set; }

    [JsonPropertyName("v6")]
    public string V6 { get; set; }
}

public class RoutingContract
{
    /// <summary>
    /// This flag and the two route lists are passed through as received, and no route strings are
    /// validated here.
    /// </summary>
    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    [JsonPropertyName("routes")]
    public List<string> Routes { get; set; } = [];

    [JsonPropertyName("excludedRoutes")]
    public List<string> ExcludedRoutes { get; set; } = [];
}

public class TrustedNetworkCheck
{
    [JsonPropertyName("dnsSuffix")]
    public string DnsSuffix { get; set; } = "";
}

/// <summary>
/// Every setting is a string defaulting to "", and no values are interpreted here.
/// </summary>
public class ClientSettingsContract
{
    [JsonPropertyName("entitlementsList")]
    public string EntitlementsList { get; set; } = "";

    [JsonPropertyName("attentionLevel")]
    public string AttentionLevel { get; set; } = "";

    [JsonPropertyName("autoStart")]
    public string AutoStart { get; set; } = "";

    [JsonPropertyName("addRemoveProfiles")]
    public string AddRemoveProfiles { get; set; } = "";

    [JsonPropertyName("samlAutoSignIn")]
    public string SamlAutoSignIn { get; set; } = "";

    [JsonPropertyName("keepMeSignedIn")]
    public string KeepMeSignedIn { get; set; } = "";

    [JsonPropertyName("quit")]
    public string Quit { get; set; } = "";

    [JsonPropertyName("signOut")]
    public string SignOut { get; set; } = "";

    [JsonPropertyName("suspend")]
    public string Suspend { get; set; } = "";

    [JsonPropertyName("newUserOnboarding")]
    public string NewUserOnboarding { get; set; } = "";
}

public class ProfileSettingsContract
{
    /// <summary>
    /// The wire field "enabled" maps to ControlledByAdmin.
    /// </summary>
    [JsonPropertyName("enabled")] 
    public bool ControlledByAdmin { get; set; }

    /// <summary>
    /// Silent defaults to true when the field is absent.
    /// </summary>
    [JsonPropertyName("silent")]
    public bool Silent { get; set; } = true;

    [JsonPropertyName("force")]
    public bool Force { get; set; }

    /// <summary>
    /// The init accessor lets the deserializer fill the list, while later code can change the
    /// list's contents but not replace it.
    /// </summary>
    [JsonPropertyName("profiles")]
    public List<ProfileContract> Profiles { get; init; } = [];

    /// <summary>
    /// When not admin-controlled this returns fixed text whatever Profiles holds. Otherwise it
    /// joins the profile names, so profiles "A" and "B" give "Profiles: A, B", and an empty list
    /// gives "Profiles: ".
    /// </summary>
    public override string ToString()
    {
        if (!ControlledByAdmin)
        {
            return "Profiles: Not controlled by admin";
        }

        return $"Profiles: {string.Join(", ", Profiles.Select(profile => profile.Name))}";
    }
}

/// <summary>
/// A Domain equal to "default" in any letter case is treated by DnsSettingsExtensions as the
/// default domain. The two registration strings have no default and are null when absent.
/// </summary>
public class DnsSettingsContract
{
    [JsonPropertyName("domain")]
    public string Domain { get; set; } = "";

    [JsonPropertyName("servers")]
    public List<string> Servers { get; set; } = [];

    [JsonPropertyName("registerTunIpv4ToActiveDirectory")]
    public string RegisterTunIpv4ToActiveDirectory { get; set; }

    [JsonPropertyName("registerTunIpv6ToActiveDirectory")]
    public string RegisterTunIpv6ToActiveDirectory { get; set; }

    public override string ToString() =>
        $"{nameof(Domain)}: {Domain}, {nameof(Servers)}: {Servers}, {nameof(RegisterTunIpv4ToActiveDirectory)}: {RegisterTunIpv4ToActiveDirectory}, {nameof(RegisterTunIpv6ToActiveDirectory)}: {RegisterTunIpv6ToActiveDirectory}";
}

/// <summary>
/// NextCaFingerprint and Grouping have no initializer and are null when absent, while CaFingerprint
/// defaults to "".
/// </summary>
public class ProfileContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("controllerUrl")]
    public string ControllerUrl { get; set; } = "";

    [JsonPropertyName("nextCaFingerprint")]
    public string NextCaFingerprint { get; set; }

    [JsonPropertyName("caFingerprint")]
    public string CaFingerprint { get; set; } = "";

    [JsonPropertyName("spaKey")]
    public string SpaKey { get; set; } = "";

    [JsonPropertyName("spaName")]
    public string SpaName { get; set; } = "";

    [JsonPropertyName("identityProviderName")]
    public string IdentityProviderName { get; set; } = "";

    [JsonPropertyName("grouping")]
    public ProfileGrouping Grouping { get; set; }
}
