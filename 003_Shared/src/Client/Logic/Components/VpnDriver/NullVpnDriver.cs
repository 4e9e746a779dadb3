/*
 * Implements IVpnDriver without doing any work: every operation returns an already completed task
 * and does nothing else. Connected always reports true and OutOfSync always reports false, so
 * callers see a driver that is permanently connected and in sync. None of the declared events is
 * raised anywhere in the class, so subscribers never receive callbacks from it.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

public class NullVpnDriver : IVpnDriver
{
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Fixed at true, so any code that checks the connection before acting proceeds straight away.
    /// </summary>
    public bool Connected => true;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

    public Task SendControlChannelMessageAsync(VpnDriverControlChannelMessageContract contract)
    {
        return Task.CompletedTask;
    }

    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ErrorDelegate? OnError;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    public bool OutOfSync => false;

    /// <summary>
    /// Constant name that tells this driver apart from VpnDriver, whose DriverName is "VPN Driver".
    /// </summary>
    public string DriverName => "NullVpnDriver";

    public Task ConnectAsync()
    {
        return Task.CompletedTask;
    }

    public Task CloseAsync()
    {
        return Task.CompletedTask;
    }

    public Task UnDeployAsync()
    {
        return Task.CompletedTask;
    }

    public Task SynchronizeSiteConfigAsync(SiteConfig siteConfig)
    {
        return Task.CompletedTask;
    }

    public Task SetLogLevelAsync(LogLevel logLevel)
    {
        return Task.CompletedTask;
    }

    public Task GatewayDisconnectedAsync(List<DisconnectedGateway> disconnectedSites)
    {
        return Task.CompletedTask;
    }

}
