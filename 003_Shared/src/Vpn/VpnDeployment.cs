/*
 * Holds one deployed VPN configuration: its sites, DNS servers, search domains, controllers and
 * proxy auto-config settings. It is built either by SiteConfigToDeploy or by JSON deserialization
 * through the primary constructor. GetIP, SendTo and Undeploy all work on the Sites list. SendTo
 * and Undeploy lock that list so a send cannot overlap with tearing the sites down. Equality
 * compares each member with object.Equals, so the lists count as equal only when they are the same
 * instances.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Shared.Vpn;

/// <summary>
/// The deserializer binds JSON values to these parameters by name, and the properties below are
/// read-only, so this constructor is the only way they get set.
/// </summary>
[method: JsonConstructor]
public class VpnDeployment(
    List<VpnSite>? sites,
    List<string>? dnsServers,
    List<string>? searchDomains,
    List<string>? controllers,
    string? proxyAutoConfigUrl,
    bool proxyAutoConfigUrlPersist)
{
    [JsonPropertyName("Sites")]
    public List<VpnSite>? Sites { get; } = sites;

    [JsonPropertyName("DnsServers")]
    public List<string>? DnsServers { get; } = dnsServers;

    [JsonPropertyName("SearchDomains")]
    public List<string>? SearchDomains { get; } = searchDomains;

    [JsonPropertyName("Controllers")]
    public List<string>? Controllers { get; } = controllers;

    /// <summary>
    /// The JSON name spells "autoconfig" with a lower-case c, unlike the property name.
    /// </summary>
    [JsonPropertyName("ProxyAutoconfigUrl")]
    public string? ProxyAutoConfigUrl { get; } = proxyAutoConfigUrl;

    [JsonPropertyName("ProxyAutoConfigUrlPersist")]
    public bool ProxyAutoConfigUrlPersist { get; } = proxyAutoConfigUrlPersist;

    /// <summary>
    /// Returns the Ip4 or Ip6 of the first site that has an address of the requested family. The
    /// result is null when Sites is null or no site matches.
    /// </summary>
    public string GetIP(bool ipv4)
    {
        var site = Sites?.Find(s => s.HasIp(ipv4));
        if (!ipv4) return site?.Ip6;
        return site?.Ip4;
    }

    /// <summary>
    /// Only the first site whose Name equals id receives the message, and its SendTo result is
    /// returned. The result is false when Sites is null or nothing matches.
    /// </summary>
    public bool SendTo(string id, string msg)
    {
        if (Sites == null)
            return false;

        bool result = false;
        lock (Sites)
        {
            foreach (var site in Sites.Where(site => id == site.Name))
            {
                result = site.SendTo(msg);
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Each site is logged out before its tunnel is closed, and the list is then emptied, so a
    /// later SendTo or GetIP finds no site.
    /// </summary>
    public void Undeploy()
    {
        if (Sites == null)
            return;
        lock (Sites)
        {
            foreach (var site in Sites)
            {
                site.Logout();
                site.CloseTunnel();
            }
            Sites.Clear();
        }
    }

    protected bool Equals(VpnDeployment other)
    {
        // List members compare by reference here, so two deployments built from the same config
        // with separate lists are unequal.
        return Equals(Sites, other.Sites)
               && Equals(DnsServers, other.DnsServers)
               && Equals(SearchDomains, other.SearchDomains)
               && Equals(Controllers, other.Controllers)
               && Equals(ProxyAutoConfigUrl, other.ProxyAutoConfigUrl)
               && Equals(ProxyAutoConfigUrlPersist, other.ProxyAutoConfigUrlPersist);
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        if (obj.GetType() != GetType())
            return false;
        return Equals((VpnDeployment)obj);
    }

    public override int GetHashCode()
    {
        // Overflow from the 397 multiplier wraps instead of throwing. Lists hash by reference,
        // which keeps the hash consistent with Equals.
        unchecked
        {
            var hashCode = Sites != null ? Sites.GetHashCode() : 0;
            hashCode = (hashCode * 397) ^ (DnsServers != null ? DnsServers.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (SearchDomains != null ? SearchDomains.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Controllers != null ? Controllers.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (ProxyAutoConfigUrl != null ? ProxyAutoConfigUrl.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ ProxyAutoConfigUrlPersist.GetHashCode();
            return hashCode;
        }
    }
}
