/*
 * Describes per-site connection state and the site configuration, with events for configuration
 * updates and Vpnd disconnects. It also reports proxy auto-config settings, tamper proofing,
 * suspension and gateway login state.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void VpndDisconnectedDelegate(string siteId);

public delegate void VpndConnectedDelegate(string siteId);

public delegate void SiteConfigUpdated(SiteConfig siteConfig);

public interface ISiteStatusProvider : IDisposable
{
    event SiteConfigUpdated OnSiteConfigUpdated;

    event VpndDisconnectedDelegate OnVpndDisconnected;

    SiteConfig SiteConfig { get; }

    /// <summary>
    /// Sites is write-only: callers push the site list in and read state back through SiteConfig
    /// and the other getters.
    /// </summary>
    Sites Sites { set; }
    bool TamperProofing { get; }
    string ProxyAutoConfigUrl { get; }
    bool ProxyAutoConfigPersist { get; }
    bool Suspended { get; }

    void SetAllSitesDisconnected();
    List<DisconnectedGateway> PopDisconnectedSites();

    bool ArePrerequisitesFulfilled();
    bool IsLoggedInToGateway(string gatewayName);
}
