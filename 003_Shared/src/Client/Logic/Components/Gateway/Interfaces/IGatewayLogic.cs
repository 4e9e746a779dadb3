using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// Connection logic for one gateway; its owner drives it by calling Process.
/// </summary>
public interface IGatewayLogic : IDisposable
{
    /// <summary>
    /// Notifies that the ConnectedStateLogic has been updated
    /// only for non MACs
    /// </summary>
    /// <param name="unreachableSites">Collection of unreachable sites</param>
    void NotifySitesUnreachableUpdated(IEnumerable<SiteIdentifier> unreachableSites);
    bool IsConnected { get; }

    /// <summary>
    /// True when the gateway needs an update.
    /// </summary>
    bool NeedsUpdate { get; }

    string GatewayName { get; }

    /// <summary>
    /// Runs one step of the gateway logic at the given time.
    /// </summary>
    void Process(Time currentTime);

    /// <summary>
    /// Makes the gateway connect again even while it is connected.
    /// </summary>
    void ForceReconnect();
}
