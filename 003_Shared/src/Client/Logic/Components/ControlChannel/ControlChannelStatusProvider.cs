/*
 * Forces a gateway reconnect when the VPN daemon reports that this instance's site disconnected.
 * The constructor subscribes to the site status provider's OnVpndDisconnected event and Dispose
 * unsubscribes, so the provider keeps the instance reachable and it keeps reacting until it is
 * disposed.
 */
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelStatusProvider : IDisposable
{
    private readonly IGatewayLogic _gatewayLogic;
    private readonly string _siteId;
    private readonly string _debugName;

    private readonly ISiteStatusProvider _siteStatusProvider;

    public ControlChannelStatusProvider(string siteId, string debugName, IGatewayLogic gatewayLogic,
        ISiteStatusProvider siteStatusProvider)
    {
        _siteId = siteId;
        _debugName = debugName;
        _gatewayLogic = gatewayLogic;
        _siteStatusProvider = siteStatusProvider;
        _siteStatusProvider.OnVpndDisconnected += HandleSiteDisconnected;
    }

    #region Implementation of IDisposable

    public void Dispose()
    {
        _siteStatusProvider.OnVpndDisconnected -= HandleSiteDisconnected;
    }

    #endregion

    private void HandleSiteDisconnected(string siteId)
    {
        // The event fires for every site, so disconnects of other sites are ignored here.
        if (_siteId != siteId)
        {
            return;
        }

        Log.Info(_debugName.CreateCallerLog("Site connection lost"));
        _gatewayLogic.ForceReconnect();
    }
}
