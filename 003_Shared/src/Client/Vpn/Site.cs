/*
 * Mutable view of one site built from a SiteReference, with SiteId as Name and GatewayName as
 * Gateway. Three comparisons coexist. == checks Connected, Name, EntitlementCount and TrafficMode.
 * Equals also checks Unreachable, Description and Gateway and requires the same runtime type.
 * HasReachabilityChanged compares only Name and Unreachable, position by position. GetHashCode
 * uses the == fields, a subset of the Equals fields, so sites that are equal under Equals hash
 * alike.
 */
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Vpn;

/*
 * Represents one site known by EvsaTix. This can be created without connecting with the AppliancePool so future info
 * can be displayed in ui.
 */
public class Site
{
    public Site(SiteReference siteReference)
    {
        Name = siteReference.SiteId;
        Gateway = siteReference.GatewayName;
    }

    public string Name { get; }
    public string? Description { get; set; }

    public string? Gateway { get; set; }

    public bool Connected { get; set; }

    public bool Unreachable { get; set; }
    public int EntitlementCount { get; set; }

    public TrafficMode TrafficMode { get; set; }

    /// <summary>
    /// Order-sensitive: a change in count always reports true. The same sites in a different order
    /// also report true, because the names differ at some position.
    /// </summary>
    public static bool HasReachabilityChanged(IReadOnlyList<Site> oldSites, IReadOnlyList<Site> newSites)
    {
        if (oldSites.Count == newSites.Count)
        {
            return oldSites.Zip(newSites, (oldSite, newSite) => new ValueTuple<Site, Site>(oldSite, newSite))
                .Any(x => x.Item1.Name != x.Item2.Name || x.Item1.Unreachable != x.Item2.Unreachable);
        }
        return true;
    }

    public static bool AreSitesEqual(IReadOnlyList<Site> a, IReadOnlyList<Site> b)
    {
        // SequenceEqual uses the overridden Equals, not ==, so order and all seven compared
        // properties matter.
        return a.SequenceEqual(b);
    }

    public static bool operator ==(Site? a, Site? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        // Reached only when exactly one side is null, since two nulls are reference-equal and
        // return above.
        if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
        {
            return false;
        }

        return a.Connected == b.Connected && a.Name == b.Name && a.EntitlementCount == b.EntitlementCount &&
               a.TrafficMode == b.TrafficMode;
    }

    public static bool operator !=(Site? a, Site? b)
    {
        return !(a == b);
    }

    protected bool Equals(Site other)
    {
        return this.Name == other.Name && this.Connected == other.Connected && Unreachable == other.Unreachable &&
               this.EntitlementCount == other.EntitlementCount &&
               this.Description == other.Description && this.Gateway == other.Gateway && TrafficMode == other.TrafficMode;
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        return Equals((Site)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = (this.Name != null ? this.Name.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ this.Connected.GetHashCode();
            hashCode = (hashCode * 397) ^ EntitlementCount;
            hashCode = (hashCode * 397) ^ TrafficMode.GetHashCode();
            return hashCode;
        }
    }
}
