/*
 * Converts a SiteConfig into the VpnDeployment handed to the tunnel, and turns a reported tunnel
 * state back into a SiteStatus map. ConvertToVpnDeployment maps each site through
 * ConvertToAndroidSite, which maps each gateway through ConvertToAndroidGateway, and then settles
 * which DNS servers and search domains to use. ConvertToSiteStatus goes the other way, wrapping
 * one site's state in a one-entry dictionary. The methods are static and share no state.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;
using Shared.Ssl.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Shared.Vpn;

public static class SiteConfigToDeploy
{
    public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig)
    {
        var sites = siteConfig.Sites.Select(ConvertToAndroidSite).ToList();

        var dnsServers = siteConfig.DnsServers;
        // Search domains ending in ".default" are dropped here; they come back only through the
        // policy branch below.
        var dnsSearchDomains = siteConfig.DnsSearchDomains
            ?.Where(d => !d.EndsWith(".default")).ToList();
        var dnsPolicy = siteConfig.PolicyDnsDomains ?? [];
        bool hasPolicyDomains = dnsPolicy.Any(d => !string.IsNullOrEmpty(d) && d.EndsWith(".default"));
        if (dnsPolicy.Any() && !hasPolicyDomains)
            Log.Warn("DNS policy is configured without any '.default' domain. Will try to use DNS policy anyway.");
        // When policy domains exist, they replace the search domains and the server list is
        // emptied, so {PolicyDnsDomains: ["corp.default"]} yields DnsServers [] and SearchDomains
        // ["corp.default"]. If there is no policy and DnsServers is null or empty, the search
        // domains are cleared too.
        if (dnsPolicy.Any())
        {
            dnsServers = new List<string>();
            dnsSearchDomains = dnsPolicy;
        }
        else if (dnsServers is not { Count: > 0 })
            dnsSearchDomains = [];

        return new(sites, dnsServers, dnsSearchDomains, siteConfig.Controllers, siteConfig.ProxyAutoConfigUrl,
            siteConfig.ProxyAutoConfigUrlPersist);
    }

    static VpnSite ConvertToAndroidSite(SiteDefinition site)
    {
        // The list is null when the site has no gateways, and holds a null entry for each gateway
        // whose address fails to parse.
        var gateways = site.Gateways?.Select(ConvertToAndroidGateway)?.ToList();

        // Broker addresses are joined with commas and blank ones skipped; an all-blank result is
        // passed on as null.
        var brokers = string.Join(",", site.ConnectionBrokers.Select(b => b.Address)?.Where(b => !string.IsNullOrWhiteSpace(b)));

        return new(site.Id, site.AllocatedIpv4, site.AllocatedIpv6, site.Routes,
                    gateways, site.ExcludedRoutes, site.SpaConfigWithMode, site.EntitlementBasedRouting,
                    string.IsNullOrWhiteSpace(brokers) ? null : brokers);
    }

    [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
    static VpnGateway? ConvertToAndroidGateway(Gateway gateway)
    {
        // The http scheme is added only so Uri can split host from port. An address such as
        // "host:443" gives Host "host" and Port 443, and one without a port gets the http default,
        // 80.
        var uriString = "http://" + gateway.Address;
        if (!Uri.IsWellFormedUriString(uriString, UriKind.Absolute))
            return null;

        var uri = new Uri(uriString);
        return new(gateway.Id, uri.Host, uri.Port, gateway.Protocol, gateway.Weight);
    }

    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(
        string siteName, string? gatewayName, string? gwhost, string? gwip,
        VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode = null)
    {
        SiteStatus props = new()
        {
            GatewayName = gatewayName,
            Host = gwhost,
            Ip = gwip,
            NatMode = natMode,
            Status = ConvertToSiteState(status),
            VpnErrorCode = vpnErrorCode
        };
        return new() { { siteName, props } };
    }

    static string ConvertToSiteState(VpnSiteStatus status)
    {
        // Every status other than Connected and Up, including any value added later, reports as
        // "disconnected".
        return status switch
        {
            VpnSiteStatus.Connected => "connected",
            VpnSiteStatus.Up => "up",
            _ => "disconnected"
        };
    }
}
