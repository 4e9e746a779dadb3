/*
 * Wraps a VpnDriverCommunication channel as an IVpnDriver. The constructor subscribes to the
 * channel's events and re-raises them as this class's own events, while the async methods pass
 * requests on to the channel. Two pieces of state are tracked: whether the channel is connected,
 * and which SiteConfig was last deployed. The status-change, resume and cancellation paths reset
 * the deployed config to null, so the next SynchronizeSiteConfigAsync deploys again. DisposeAsync
 * closes the connection first and then detaches the handlers.
 */
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriver : IVpnDriver
{
    private bool _connected;
    private readonly string _debugName;
    private readonly VpnDriverCommunication _communication;
    private readonly IPlatformTools _platformTools;
    /// <summary>
    /// Last config handed to the channel. Null means nothing is known to be deployed: the next
    /// SynchronizeSiteConfigAsync then always sends, and UnDeployAsync skips its call to the
    /// channel.
    /// </summary>
    private SiteConfig? _synchronizedSiteConfig;

    /// <summary>
    /// Set true at the start of a synchronization and cleared only when it succeeds, so it stays
    /// true after a cancelled deploy or a rethrown RpcException.
    /// </summary>
    public bool OutOfSync { get; private set; }

    public bool Connected
    {
        get
        {
            return _connected;
        }

        // Raises OnConnectionChanged on every assignment, even when the value does not change.
        private set
        {
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    public string DriverName => "VPN Driver";
    
    public event ErrorDelegate? OnError;
    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    public VpnDriver(ITextCommunicationFactory communicationFactory, IPlatformTools platformTools)
    {
        var communication = new VpnDriverCommunication(communicationFactory);
        _debugName = DriverName;
        _communication = communication;
        _platformTools = platformTools;
        // Each channel event is forwarded. Status and pause/resume events also change the
        // connection flag, the platform pause state and the deployed config.
        _communication.OnError += NotifyOnCommunicationError();
        _communication.OnStatusChanged += OnCommunicationStatusChanged;
        _communication.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _communication.OnSendToMessageReceived += NotifyOnControlChannelMessageReceived;
        _communication.OnSendToErrorReceived += NotifyOnControlChannelErrorReceived;
        _communication.OnPauseOrResumeReceived += OnPauseOrResumeReceived;
        _communication.OnNetworkIdleStatusReceived += NotifyOnNetworkIdleStatusReceived;
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false);
        _communication.OnError -= NotifyOnCommunicationError();
        _communication.OnStatusChanged -= OnCommunicationStatusChanged;
        _communication.OnSiteStatusChanged -= NotifyOnSiteStatusChanged;
        _communication.OnSendToMessageReceived -= NotifyOnControlChannelMessageReceived;
        _communication.OnSendToErrorReceived -= NotifyOnControlChannelErrorReceived;
        _communication.OnPauseOrResumeReceived -= OnPauseOrResumeReceived;
        _communication.OnNetworkIdleStatusReceived -= NotifyOnNetworkIdleStatusReceived;
    }

    public async Task CloseAsync()
    {
        // Returns early when already disconnected, so a repeated close, or the one in
        // DisposeAsync, does not reach the channel again.
        if (!Connected)
        {
            return;
        }
        await _communication.CloseAsync().ConfigureAwait(false);
        Connected = false;
    }

    public async Task UnDeployAsync()
    {
        // The channel is asked to undeploy only if a config was deployed. Either way the local
        // config is cleared and Connected becomes false, which raises OnConnectionChanged.
        if (_synchronizedSiteConfig != null)
        {
            await _communication.UnDeployAsync().ConfigureAwait(false);
        }
        _synchronizedSiteConfig = null;
        Connected = false;
    }

    public async Task ConnectAsync()
    {
        // Connected is set only after the channel connect completes; if that call throws, the flag
        // keeps its old value.
        await _communication.ConnectAsync().ConfigureAwait(false);
        Connected = true;
    }

    public Task SetLogLevelAsync(LogLevel logLevel)
    {
        return _communication.SetLogLevelAsync(logLevel);
    }

    public Task LogExtraInfoAsync()
    {
        return _communication.LogExtraInfoAsync();
    }

    public async Task SynchronizeSiteConfigAsync(SiteConfig siteConfig)
    {
        // Uses SiteConfig's == operator. When the new config matches the last deployed one,
        // nothing is sent and OutOfSync is left as it is.
        if (_synchronizedSiteConfig == siteConfig)
        {
            return;
        }
        // Stored before the deploy, so a repeated call with the same config returns early; both
        // catch blocks reset it to null on failure.
        _synchronizedSiteConfig = siteConfig;
        Log.Trace(_debugName.CreateCallerLog($"SiteConfig '{siteConfig}'."));
        OutOfSync = true;

        try
        {
            // An empty site list means nothing should run, so the channel is told to undeploy
            // instead of deploying zero sites.
            if (siteConfig.Sites.Count > 0)
            {
                await _communication.DeployAsync(siteConfig).ConfigureAwait(false);
            }
            else
            {
                await _communication.UnDeployAsync().ConfigureAwait(false);
            }
        }
        catch (RpcException)
        {
            _synchronizedSiteConfig = null; // Give it a new try after reconnect
            throw;
        }
        catch (OperationCanceledException e)
        {
            // Cancellation is handled as a broken link: the config is forgotten, OutOfSync stays
            // true, and the connection is closed, which sets Connected to false. Unlike an
            // RpcException, this exception is swallowed.
            Log.Warn($"{_debugName.CreateCallerLog($"Synchronizing VPN failed. Reason '{e.Message}'. Reconnecting to VPN driver.")}");
            _synchronizedSiteConfig = null; // Give it a new try after reconnect
            OutOfSync = true;
            await CloseAsync().ConfigureAwait(false);
            return;
        }

        // Reached only when the deploy or undeploy call succeeded.
        OutOfSync = false;
    }

    public async Task GatewayDisconnectedAsync(List<DisconnectedGateway> disconnectedSites)
    {
        // Gateways are handled in list order. A cancellation on one is logged and the loop moves
        // on to the rest; any other exception stops the loop and propagates.
        foreach (var disconnectedSite in disconnectedSites)
        {
            try
            {
                await _communication.DisconnectAsync(disconnectedSite).ConfigureAwait(false);
            }
            catch (OperationCanceledException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Disconnecting VPN failed. Reason '{e.Message}'."));
            }
        }
    }

    /// <summary>
    /// Builds a closure that reads OnError at the moment it runs, so subscribers added after
    /// construction still receive channel errors.
    /// </summary>
    private ErrorDelegate NotifyOnCommunicationError()
    {
        return (code, message) =>
        {
            OnError?.Invoke(code, message);
        };
    }

    private void OnCommunicationStatusChanged(VpnDriverCommunicationStatus status)
    {
        // Every status change clears the platform pause flag. Disconnected also forgets the
        // deployed config so the next synchronization redeploys. Statuses other than Connected and
        // Disconnected leave Connected unchanged.
        _platformTools.Pause = false;
        switch (status)
        {
            case VpnDriverCommunicationStatus.Disconnected:
                _synchronizedSiteConfig = null;
                Connected = false;
                break;
            case VpnDriverCommunicationStatus.Connected:
                Connected = true;
                break;
        }
    }

    private void OnPauseOrResumeReceived(bool pause)
    {
        // A resume (pause false) clears the deployed config so the next SynchronizeSiteConfigAsync
        // redeploys; pausing keeps it.
        _platformTools.Pause = pause;
        if (!pause)
        {
            _synchronizedSiteConfig = null;//Force driver to sync VPN config
        }
    }

    private void NotifyOnNetworkIdleStatusReceived(uint secondsIdle)
    {
        OnNetworkIdleStatus?.Invoke(secondsIdle);
    }

    private void NotifyOnSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
    {
        // Subscribers get the full update first. Then, for each site whose state is Disconnected,
        // OnControlChannelErrorReceived fires with that site's key, the same event a send-to error
        // raises. A null Statuses is logged as "null" and ends the method right after the forward.
        Log.Debug(sites.Statuses?.ToArrayString() ?? "null");
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        if (sites.Statuses == null)
        {
            return;
        }
        foreach (var kvp in sites.Statuses.Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected))
        {
            OnControlChannelErrorReceived?.Invoke(kvp.Key);
        }
    }

    private void NotifyOnControlChannelMessageReceived(string siteId, object message)
    {
        OnControlChannelMessageReceived?.Invoke(siteId, message);
    }

    private void NotifyOnControlChannelErrorReceived(string siteId)
    {
        OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public Task SendControlChannelMessageAsync(VpnDriverControlChannelMessageContract contract)
    {
        return _communication.SendToMessageAsync(contract);
    }

}
