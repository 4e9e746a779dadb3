/*
 * Flattens the entitlements of every connected site in the session into one list of outgoing
 * entitlement contracts, ordered by name. A site's entitlements are kept only when the handler's
 * site list holds a connected site of the same name. Regular entitlements map field by field, and
 * brokered ones are added as one-action contracts except on Android and iOS.
 */
using Shared.Client.Logic.Components.Session;

namespace Shared.Extensions;

public static class SessionDetailsHandlerExtensions
{
    /// <summary>
    /// True on every platform except Android and iOS, so on those two platforms brokered
    /// entitlements are skipped for every site.
    /// </summary>
    private static bool BrokeredSupported => !OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS();

    public static List<Client.App.Connection.LiveApps.Empower.Incoming.Contracts.EntitlementDataContract>
        GetEntitlementsContracts(
            this SessionDetailsHandler sessionDetailsHandler)
    {
        var allEntitlements = sessionDetailsHandler.SiteEntitlements;
        var entitlementDataContracts =
            new List<Client.App.Connection.LiveApps.Empower.Incoming.Contracts.EntitlementDataContract>();

        if (allEntitlements.Count == 0)
        {
            Debug.Log.Info("No entitlements found");
            return entitlementDataContracts;
        }

        // ToList makes a new list, so the sort below reorders a copy and leaves the handler's own
        // collection untouched.
        allEntitlements = allEntitlements.ToList();
        allEntitlements.Sort();

        // Find takes the first site with a matching name; a name with no such site, or whose site
        // is not connected, is dropped.
        var connectedEntitlements = allEntitlements.Where(siteEntitlements =>
            sessionDetailsHandler.Sites.Find(site => site.Name == siteEntitlements.Name)?.Connected ?? false).ToList();

        if (connectedEntitlements.Count == 0)
        {
            Debug.Log.Info("No connected entitlements found");
            return entitlementDataContracts;
        }

        foreach (var siteEntitlements in connectedEntitlements)
        {
            entitlementDataContracts.AddRange(siteEntitlements.Entitlements.ToList().Select(entitlement =>
                new Client.App.Connection.LiveApps.Empower.Incoming.Contracts.EntitlementDataContract
                {
                    Name = entitlement.Name,
                    Site = siteEntitlements.Name,
                    PrimarySite = entitlement.PrimarySite,
                    Actions = entitlement.Actions.Select(action =>
                        new Client.App.Connection.LiveApps.Empower.Incoming.Contracts.
                            EntitlementActionDataContract
                        {
                            Action = action.Action,
                            Hosts = action.Hosts,
                            Ports = action.Ports,
                            Subtype = action.Subtype,
                            Types = action.Types
                        }).ToList(),
                    Conditions = entitlement.Conditions
                }));

            if (BrokeredSupported)
            {
                // Each brokered entry becomes one action with a single host and its port as text,
                // so port 443 becomes ["443"]; Action, Subtype and Types are left unset.
                entitlementDataContracts.AddRange(siteEntitlements.BrokeredEntitlements.ToList().Select(entitlement =>
                new Client.App.Connection.LiveApps.Empower.Incoming.Contracts.EntitlementDataContract
                {
                    Name = entitlement.Name,
                    Site = siteEntitlements.Name,
                    PrimarySite = entitlement.PrimarySite,
                    Actions = [new Client.App.Connection.LiveApps.Empower.Incoming.Contracts.EntitlementActionDataContract
                    {
                        Hosts = [entitlement.Host],
                        Ports = [entitlement.Port.ToString()]
                    }],
                    Conditions = entitlement.Conditions
                }));
            }
        }

        // Ordinal sort by name across all sites and both kinds; List.Sort is not stable, so
        // entries with equal names keep no fixed order.
        entitlementDataContracts.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return entitlementDataContracts;
    }
}
