/*
 * Adapts a ProxyVpnDevice to the IVpnDriver contract: CreateAsync builds the device, and the
 * driver subscribes to its site-status and control-channel events and re-raises them through its
 * own events. ConnectAsync connects the device and marks the driver connected but out of sync.
 * SynchronizeSiteConfigAsync then converts a site config to JSON and deploys it with its
 * certificates, clearing OutOfSync on success. CloseAsync and DisposeAsync both route to
 * UnDeployAsync, which resets this state and logs the device out. The log-level and
 * gateway-disconnect calls return completed tasks without acting.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Vpn;
using Shared.Utility.Json;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Extensions;

namespace Shared.Proxy;

public class ProxyVpnDriver : IVpnDriver, IAsyncDisposable, IVpnDriverControlChannelCommunication
{
    public bool OutOfSync { get; private set; }
    public bool Connected
    {
        get => _connected;
        // OnConnectionChanged fires on every assignment, even an unchanged one, so UnDeployAsync
        // on an already disconnected driver raises false again.
        private set
        {
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    public event ErrorDelegate? OnError;
    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
    private bool _connected;
    private SiteConfig? _siteConfig;
    public string DriverName => "SDP_PROXY Driver";

    private readonly ProxyVpnDevice _proxyVpnDevice;

    /// <summary>
    /// Instances come only from CreateAsync, which awaits device creation before calling this.
    /// </summary>
    private ProxyVpnDriver(ProxyVpnDevice proxyVpnDevice)
    {
        _proxyVpnDevice = proxyVpnDevice;
        _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
        _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
    }

    public static async Task<ProxyVpnDriver> CreateAsync(IProxyAutoConfig proxyAutoConfig)
    {
        var proxyVpnDevice = await ProxyVpnDevice.CreateAsync(proxyAutoConfig, "localhost", 3128, 3198, 10).ConfigureAwait(false);
        return new ProxyVpnDriver(proxyVpnDevice);
    }

    public Task ConnectAsync()
    {
        _proxyVpnDevice.Connect();
        // OutOfSync stays true until a deploy in SynchronizeSiteConfigAsync completes without
        // throwing.
        OutOfSync = true;
        Connected = true;
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        Log.Info("Disposing ProxyVpnDriver");

        await CloseAsync().ConfigureAwait(false);
    }

    public Task CloseAsync()
    {
        return UnDeployAsync();
    }

    public Task UnDeployAsync()
    {
        Connected = false;
        OutOfSync = false;
        // Forgetting the deployed config makes the first sync after a reconnect deploy again, even
        // for an equal config.
        _siteConfig = null;

        _proxyVpnDevice.Logout(true);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Skipped while not connected or when an equal config is already deployed.
    /// </summary>
    public async Task SynchronizeSiteConfigAsync(SiteConfig siteConfig)
    {
        // Because this returns before _siteConfig is assigned, a config received while
        // disconnected is not remembered and must be sent again after ConnectAsync.
        if (!Connected || _siteConfig == siteConfig)
        {
            return;
        }

        // Stored before the await, so a repeat call with the same config during the deploy is
        // skipped.
        _siteConfig = siteConfig;

        Log.Debug($"Site Config received to deploy '{siteConfig}'");
        var siteConfigToDeploy = SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig);
        var deploy = siteConfigToDeploy.ToJson();
        Log.Debug($"Deploying '{deploy}'.");

        try
        {
            await _proxyVpnDevice.DeployAsync(deploy,
                                              siteConfig.ClientCertificateP12,
                                              siteConfig.CaCert).ConfigureAwait(false);
        }
        catch
        {
            // Cleared only if no newer config replaced it during the await, so a failing older
            // deploy leaves a newer one recorded while a retry of the same config can still
            // deploy.
            if (_siteConfig == siteConfig)
            {
                _siteConfig = null;
            }

            throw;
        }

        OutOfSync = false;
    }

    public Task SetLogLevelAsync(LogLevel logLevel)
    {
        return Task.CompletedTask;
    }

    public Task GatewayDisconnectedAsync(List<DisconnectedGateway> disconnectedSites)
    {
        return Task.CompletedTask;
    }

    private void NotifyOnSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        Log.Debug("Notifying sites status change. " + sites.Statuses?.ToArrayString());
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

        if (sites.Statuses is null)
        {
            return;
        }

        // After subscribers get the full status set, each site reported Disconnected also raises
        // OnControlChannelErrorReceived with its key.
        foreach (var sitesStatus in sites.Statuses.Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected))
        {
            OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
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
        // The device call runs synchronously, so the returned task is already complete.
        _proxyVpnDevice.SendToServer(contract);
        return Task.CompletedTask;
    }
}
