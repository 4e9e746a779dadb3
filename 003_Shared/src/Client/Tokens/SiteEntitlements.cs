/*
 * Models what a site grants. SiteEntitlements groups direct and brokered entitlements under a site
 * name. Entitlement lists one entitlement's actions, conditions, shortcuts and policy names, and
 * EntitlementAction holds hosts, ports and types. Both named classes sort by Name with ordinal
 * comparison, and every list starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

public class SiteEntitlements : IComparable<SiteEntitlements>
{
    public string Name { get; set; } = "";
    public List<Entitlement> Entitlements { get; set; } = [];
    public List<BrokeredEntitlementContract> BrokeredEntitlements { get; set; } = [];
    public int TotalCount => Entitlements.Count + BrokeredEntitlements.Count;

    /// <summary>
    /// Ordinal comparison sorts by character code, so "Zeta" comes before "alpha". A null argument
    /// sorts before this instance.
    /// </summary>
    public int CompareTo(SiteEntitlements siteEntitlement)
    {
        if (siteEntitlement is null)
            return 1;
        return string.Compare(Name, siteEntitlement.Name, System.StringComparison.Ordinal);
    }
    
    /// <summary>
    /// Lists direct entitlements first, then brokered ones, comma-separated, e.g. "Entitlements for
    /// 'HQ': Web, Mail".
    /// </summary>
    public string ToEntitlementLogString()
    {
        List<string> entitlementLogStrings = Entitlements.Select(entitlement => entitlement.ToLogString())
            .Concat(BrokeredEntitlements.Select(entitlement => entitlement.ToLogString())).ToList();
        return $"Entitlements for '{Name}': {string.Join(", ", entitlementLogStrings)}";
    }
}

public class Entitlement : IComparable<Entitlement>
{
    public string Name { get; set; } = "";
    public List<EntitlementAction> Actions { get; set; } = [];
    public List<string> Conditions { get; set; } = [];
    public List<AppShortcutContract> AppShortcuts { get; set; } = [];
    public List<string> PolicyNames { get; set; } = [];
    public string PrimarySite { get; set; }

    public int CompareTo(Entitlement entitlement)
    {
        if (entitlement == null)
            return 1;
        return string.Compare(Name, entitlement.Name, System.StringComparison.Ordinal);
    }
    
    public string ToLogString()
    {
        // A set PrimarySite marks the entitlement as a fallback: Name "Web" with PrimarySite "HQ"
        // logs as "Web (fallback for HQ)".
        var fallback = PrimarySite is not null ? $" (fallback for {PrimarySite})" : "";
        return $"{Name}{fallback}";
    }
}

public class EntitlementAction
{
    public string Action { get; set; } = "";
    public string Subtype { get; set; } = "";
    public List<string> Hosts { get; set; } = [];
    public List<string> Ports { get; set; } = [];
    public List<string> Types { get; set; } = [];
}
