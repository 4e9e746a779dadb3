/*
 * Holds the session state shown to the UI: session details, sites, site entitlements and web
 * status. It updates them from VPN status, claims tokens, entitlement tokens, suspend/resume and
 * site lists, raising an update event after most changes. DnsServers and DnsSearchDomains are
 * computed only when entitlement tokens arrive, from the entitlement values plus the
 * identity-provider values stored by the last claims token. Entitlement updates and reachability
 * changes notify connected fallback sites of which sites are unreachable.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Session;

public class SessionDetailsHandler
{
    public SessionDetailsContract SessionDetails { get; private set; } = new();
    public List<Site> Sites { get; private set; } = [];
    public List<SiteEntitlements> SiteEntitlements { get; private set; } = [];
    public WebStatusContract WebStatus { get; private set; } = new();

    public delegate void SessionDetailsUpdated();
    public delegate void SitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites);

    public event SessionDetailsUpdated? OnSessionDetailsUpdated;
    public event SitesUnreachableUpdated? OnSitesUnreachableUpdated;
    public event Action? OnWebStatusUpdated;

    public void OnNewVpnStatus(bool connected, string ipv4, string ipv6)
    {
        SessionDetails.Connected = connected;
        SessionDetails.Ip4 = ipv4;
        SessionDetails.Ip6 = ipv6;

        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnNewClaimsToken(AuthenticationData? authenticationData)
    {
        // Session details are announced before the web status fields are filled in.
        SessionDetails.Username = authenticationData?.ClaimsToken?.Info.Username;

        OnSessionDetailsUpdated?.Invoke();

        WebStatus.DistinguishedName = authenticationData?.ClaimsToken?.Info.DistinguishedName;
        // LoggedIn is true whenever authentication data is present, even without a claims token;
        // the identity-provider DNS values stored here are only used by the next entitlement
        // update.
        WebStatus.LoggedIn = authenticationData != null;
        WebStatus.IdpDnsServers = authenticationData?.DnsServers;
        WebStatus.IdpDnsSearchDomains = authenticationData?.DnsSearchDomains;
        WebStatus.BlockLocalDnsRequests = authenticationData?.BlockLocalDnsRequests ?? false;
        OnWebStatusUpdated?.Invoke();
    }

    public void OnClaimsTokenExpired()
    {
        WebStatus.LoggedIn = false;
        OnWebStatusUpdated?.Invoke();
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData? authorizationData)
    {
        // Null authorization data leaves all state unchanged and raises no events.
        if (authorizationData == null)
        {
            return Task.CompletedTask;
        }

        SessionDetails.RingfenceEnabled = authorizationData.RingfenceRules.Count > 0;
        SessionDetails.DeviceProxyEnabled = !string.IsNullOrEmpty(authorizationData.ProxyAutoConfigUrl);

        SiteEntitlements = authorizationData.SiteEntitlements;

        OnSessionDetailsUpdated?.Invoke();
        TriggerOnUnreachableSitesUpdated();

        (List<string> authDnsServers, List<string> authDnsSearchDomains, bool forceDnsSearchDomain) = authorizationData.DnsSettings.ToDomainsExt();

        // With no entitlement DNS servers, a copy of the identity-provider servers is used, or
        // null if there were none.
        WebStatus.DnsServers = authDnsServers.Count > 0 ? authDnsServers.ToList() : WebStatus.IdpDnsServers?.ToList();
        // Forced: only entitlement domains, deduplicated ignoring case. Otherwise entitlement
        // domains come first, then identity-provider domains, so ["x"] and ["X","y"] give
        // ["x","y"]. With no entitlement domains, the identity-provider list is copied.
        if (forceDnsSearchDomain)
        {
            WebStatus.DnsSearchDomains = authDnsSearchDomains.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        else if (authDnsSearchDomains.Count > 0)
        {
            WebStatus.DnsSearchDomains = authDnsSearchDomains
                .Concat(WebStatus.IdpDnsSearchDomains ?? [])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        else
        {
            WebStatus.DnsSearchDomains = WebStatus.IdpDnsSearchDomains?.ToList();
        }

        // Either source can switch blocking on here; only the next claims token can turn it off
        // again.
        WebStatus.BlockLocalDnsRequests = WebStatus.BlockLocalDnsRequests || authorizationData.BlockLocalDnsRequests;

        OnWebStatusUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;

        OnSessionDetailsUpdated?.Invoke();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;

        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnPortalBannerShown()
    {
        // No update event is raised for this flag.
        SessionDetails.PortalBannerShown = true;
    }

    public void UpdateSites(List<Site> sites)
    {
        // An equal list is ignored, so no events fire.
        if (Site.AreSitesEqual(sites, Sites))
        {
            return;
        }

        // Compared against the old list before it is replaced.
        bool reachabilityChanged = Site.HasReachabilityChanged(Sites, sites);

        Sites = sites;

        OnSessionDetailsUpdated?.Invoke();
        if (reachabilityChanged)
        {
            TriggerOnUnreachableSitesUpdated();
        }
    }

    protected void TriggerOnUnreachableSitesUpdated()
    {
        // Fallback sites are entitled sites with any plain or brokered entitlement naming a
        // PrimarySite, kept only if they are currently connected; with none, no event is raised.
        List<string> unreachableSites = Sites.Where(x => x.Unreachable).Select(x => x.Name).ToList();
        List<string> connectedSites = Sites.Where(x => x.Connected).Select(x => x.Name).ToList();

        List<string> fallbackSites = SiteEntitlements
            .Where(x => x.Entitlements.Any(y => !string.IsNullOrEmpty(y.PrimarySite))
                        || x.BrokeredEntitlements.Any(y => !string.IsNullOrEmpty(y.PrimarySite)))
            .Select(siteEntitlement => siteEntitlement.Name)
            .Where(connectedSites.Contains).ToList();

        if (!fallbackSites.Any())
        {
            Log.Debug($"No fallback sites available. Not notifying any gateway about unreachable sites change.");
            return;
        }

        Log.Info($"Notifying fallback sites: {fallbackSites.ToQuotedArrayString()} " +
                 $"about unreachable sites: {unreachableSites.ToQuotedArrayString()}");

        OnSitesUnreachableUpdated?.Invoke(fallbackSites, unreachableSites);
    }

    /// <summary>
    /// Resets all four pieces of state but raises only the session details event.
    /// </summary>
    public void CleanUp()
    {
        SessionDetails = new();
        Sites = [];
        SiteEntitlements = [];
        WebStatus = new();
        OnSessionDetailsUpdated?.Invoke();
    }
}
