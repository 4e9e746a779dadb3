/*
 * Contract for a VPN driver: connect, close, undeploy, site config sync, log level and gateway
 * disconnects, with events for site status, errors and network idleness. LogExtraInfoAsync has a
 * default empty body, so implementers may omit it.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public interface IVpnDriver : IAsyncDisposable, IVpnDriverControlChannelCommunication
{
    event SiteStatusChangedDelegate OnSiteStatusChanged;
    event ErrorDelegate OnError;
    event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    bool OutOfSync { get; }
    string DriverName { get; }

    Task ConnectAsync();
    Task CloseAsync();
    Task UnDeployAsync();
    Task SynchronizeSiteConfigAsync(SiteConfig siteConfig);
    Task SetLogLevelAsync(LogLevel logLevel);
    Task GatewayDisconnectedAsync(List<DisconnectedGateway> disconnectedSites);

    Task LogExtraInfoAsync() => Task.CompletedTask;
}
