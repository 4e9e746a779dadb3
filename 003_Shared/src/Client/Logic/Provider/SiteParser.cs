/*
 * Builds a SiteDefinition from the site and token info of an entitlement token. Gateways and
 * connection brokers are converted to their client types, and entries missing a name or host are
 * dropped with a warning that names the site. Routes, excluded routes, allocated addresses and the
 * entitlement-based routing flag pass through unchanged.
 */
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static SiteDefinition CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            var siteName = entitlementToken.SiteInfo.Name;
            var siteRoutes = entitlementToken.SiteInfo.Routes;
            var excludedSiteRoutes = entitlementToken.SiteInfo.ExcludedRoutes;
            var allocatedIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
            var allocatedIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;
            
            // A null gateway list stays null rather than becoming an empty list.
            var gateways = entitlementToken.SiteInfo.Gateways?
                .Where(gatewayInfo =>
                {
                    // Keeping only entries with both name and host set is what makes the
                    // null-forgiving operators in the Select below hold. The VPN protocol is
                    // passed as the lowercase text of its enum value.
                    if (gatewayInfo.Name != null && gatewayInfo.Host != null) return true;
                    
                    Log.Warn($"Dropping gateway with missing name or host from site '{entitlementToken.SiteInfo.Name}'.");
                    return false;
                })    
                .Select(gatewayInfo => new Gateway(
                        gatewayInfo.Name!, 
                        gatewayInfo.Host!, 
                        gatewayInfo.VpnProtocol.ToString().ToLower(), 
                        gatewayInfo.Weight
                    ))
                .ToList();

            // Brokers get the same name-and-host filtering as gateways and keep only those two
            // values.
            var connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers
                .Where(brokerInfo =>
                {
                    if (brokerInfo.Name != null && brokerInfo.Host != null) return true;
                    
                    Log.Warn($"Dropping connection broker with missing name or host from site '{entitlementToken.SiteInfo.Name}'.");
                    return false;
                })    
                .Select(broker => new ConnectionBroker(broker.Name!, broker.Host!))
                .ToList();

            // The SPA configuration and mode are passed through as given by the caller.
            return new SiteDefinition(siteName, allocatedIpv4, allocatedIpv6, gateways, connectionBrokers,
                entitlementToken.SiteInfo.EntitlementBasedRouting, siteRoutes, excludedSiteRoutes, spaConfigWithMode);
        }
    }
}
