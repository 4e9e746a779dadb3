/*
 * Drives a VPN driver from a periodic ProcessAsync loop that a retry timer gates. When the site
 * status provider's prerequisites hold, it connects, pushes the log level and synchronizes the
 * site config; when they stop holding, it closes the connection once. Driver callbacks arrive as
 * events. Site status updates are parked in _updatedSites under a lock on the site status provider
 * and applied on the next processing pass, while connection changes and idle reports go straight
 * to subscribers. Every driver event is dropped while the provider reports the session as
 * suspended, and DisposeAsync unhooks the handlers, closes the driver and clears the DNS cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Telemetry;
using Shared.Utility.Url;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogic
    {
        /// <summary>
        /// Raised with the last known connection flag and addresses on driver connection changes
        /// and site status updates; a connection change reuses the addresses stored by the latest
        /// site status update.
        /// </summary>
        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string ipV4, string ipV6);
        public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;

        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        /// <summary>
        /// Set to Working at the start of each ProcessAsync call and by site config updates; it
        /// becomes Idle only after a pass completes without throwing while the driver is not out of
        /// sync.
        /// </summary>
        public LogicStatus Status { get; private set; }

        /// <summary>
        /// Tracks the last connection event, not _vpnDriver.Connected; site status updates are
        /// ignored while it is false.
        /// </summary>
        private bool _connected;
        private string _ipV4;
        private string _ipV6;

        private readonly IVpnDriver _vpnDriver;
        private readonly RetryTimer _vpnDriverReconnectRetryTimer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly SigninTelemetryScope _signinTelemetry;
        private readonly SiteConnectionTelemetry _siteConnectionTelemetry;

        private readonly string _debugName;
        /// <summary>
        /// Set after each connect and on every global log level change, so the next pass pushes
        /// Log.Level to the driver.
        /// </summary>
        private bool _trySetLogLevel;
        /// <summary>
        /// Becomes true once prerequisites are seen fulfilled, so CloseAsync runs only once each
        /// time prerequisites go from fulfilled to unfulfilled.
        /// </summary>
        private bool _canUnDeploy;
        /// <summary>
        /// Latest site snapshot from the driver, waiting for ProcessInternalAsync to apply it;
        /// guarded by a lock on _siteStatusProvider, and a newer snapshot replaces one not yet
        /// applied.
        /// </summary>
        private Sites.Types.Sites _updatedSites;

        public VpnDriverLogic(
            IVpnDriver vpnDriver,
            RetryTimer reconnectRetryTimer,
            ISiteStatusProvider siteStatusProvider,
            ICertificateProvider certificateProvider,
            SigninTelemetryScope signinTelemetry,
            SiteConnectionTelemetry siteConnectionTelemetry)
        {
            Status = LogicStatus.Working;

            _debugName = vpnDriver.DriverName;
            _vpnDriver = vpnDriver;
            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            // Starting in the Due state lets the first ProcessAsync call run at once.
            _vpnDriverReconnectRetryTimer.State = RetryTimer.TimerState.Due;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;
            _signinTelemetry = signinTelemetry;
            _siteConnectionTelemetry = siteConnectionTelemetry;

            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        public async Task DisposeAsync()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;

            Log.Info(_debugName.CreateCallerLog("Closing connection."));
            await _vpnDriver.CloseAsync().ConfigureAwait(false);

            DnsCache.Clear();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            Status = LogicStatus.Working;

            // Until the timer is due, the call only resets Status to Working and returns.
            if (!_vpnDriverReconnectRetryTimer.IsDue(currentTime)) return;

            try
            {
                // The timer is started before the work, so if an exception below is caught it
                // stays started and the next attempt waits on it instead of running on the next
                // call.
                _vpnDriverReconnectRetryTimer.Start(currentTime);
                if (await ProcessInternalAsync().ConfigureAwait(false))
                {
                    // ProcessInternalAsync returns true on every path, so any pass that does not
                    // throw marks the timer Due again and the next call runs immediately.
                    _vpnDriverReconnectRetryTimer.State = RetryTimer.TimerState.Due;
                    if (!_vpnDriver.OutOfSync)
                    {
                        Status = LogicStatus.Idle;
                    }
                }
            }
            catch (IOException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{e.Message}'."));
            }
            catch (RpcException e)
            {
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{e.RpcError}'."));
            }
            catch (OperationFailedException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Driver operation failed. Reason '{e.Message}'."));
            }
            catch (FormatException e)
            {
                // Format and not-implemented errors are rethrown as an API version mismatch
                // instead of being logged and retried like the cases above.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (NotImplementedException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
        }

        public Task LogExtraInfoAsync()
        {
            return _vpnDriver.LogExtraInfoAsync();
        }

        private async Task<bool> ProcessInternalAsync()
        {
            // Proceed with connect
            if (!_vpnDriver.Connected)
            {
                // Wait for prerequisites
                if (!_siteStatusProvider.ArePrerequisitesFulfilled()) return true;

                Log.Info(_debugName.CreateCallerLog("Connecting."));
                // Connect runs inside the sign-in telemetry scope, and the log level is resent
                // after every connect.
                await _signinTelemetry.RunVpnDriverConnectAsync(() => _vpnDriver.ConnectAsync()).ConfigureAwait(false);
                _trySetLogLevel = true;
            }

            if (_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
                await _vpnDriver.SetLogLevelAsync(Log.Level).ConfigureAwait(false);
                _trySetLogLevel = false;
            }

            // When the driver was already connected, the check above was skipped, so this is where
            // lost prerequisites are noticed.
            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    await _vpnDriver.CloseAsync().ConfigureAwait(false);
                    _canUnDeploy = false;
                }
            }
            else
            {
                _canUnDeploy = true;
                // Config is pushed only while the driver reports a connection, so a pass with no
                // connection skips synchronization until a later pass.
                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    await SynchronizeSiteConfigAsync(_siteStatusProvider.SiteConfig).ConfigureAwait(false);
                }
            }

            // Check for site updates and notify driver
            lock (_siteStatusProvider)
            {
                // The snapshot is applied here on the processing path, not in the driver event
                // handler that stored it.
                if (_updatedSites != null)
                {
                    Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            // Sites the provider holds as disconnected are reported to the driver in one batch; an
            // empty result makes no driver call.
            var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedSites.Count > 0)
            {
                await _vpnDriver.GatewayDisconnectedAsync(disconnectedSites).ConfigureAwait(false);
            }

            return true;
        }

        private async Task SynchronizeSiteConfigAsync(SiteConfig siteConfig)
        {
            // Drops telemetry for sites that are no longer in the config; sites without an id are
            // left out of the kept set.
            _siteConnectionTelemetry.PruneSitesNotIn(siteConfig.Sites.Select(s => s.Id).OfType<string>());
            var deployTelemetry = _signinTelemetry.CurrentDeployTelemetry;
            siteConfig.TraceParent = deployTelemetry?.TraceParent;
            siteConfig.SigninId = deployTelemetry?.SigninId;
            // Each site with an id is replaced by a copy that carries its telemetry span id as
            // ParentSpanId, and sites without an id pass through unchanged; the list is built in
            // full before the config, with trace parent and sign-in id set, goes to the driver.
            siteConfig.Sites = siteConfig.Sites
                .Select(siteDefinition =>
                {
                    if (siteDefinition.Id is not { } siteId)
                    {
                        return siteDefinition;
                    }

                    var spanId = _siteConnectionTelemetry.GetSpanIdForSite(
                        siteId,
                        siteConfig.SigninId,
                        deployTelemetry?.TraceParent);

                    return siteDefinition with { ParentSpanId = spanId };
                })
                .ToList();
            await _vpnDriver.SynchronizeSiteConfigAsync(siteConfig).ConfigureAwait(false);
        }

         private void HandleError(VpnErrorCode code, string message)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver error because this session is suspended");
                return;
            }

            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));
            // A rejected client certificate requests a VPN certificate renewal, except when a CA
            // certificate update is already requested, which is left in place.
            if (code.IsBadClientCertificate() && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
            {
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring idle timeout update because this session is suspended");
                return;
            }

            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site update because this session is suspended");
                return;
            }

            // Reports that arrive while _connected is false are dropped, so they cannot overwrite
            // the all-disconnected state that VpnDriverOnConnectionChanged sets.
            if (!_connected)
            {
                Log.Debug("Ignoring site update because driver disconnect is ongoing");
                return;
            }

            var statuses = string.Join(";", sites.Statuses ?? new Dictionary<string, SiteStatus>());
            Log.Debug(_debugName.CreateCallerLog($"Statuses: '{statuses}'"));

            var siteStatuses = sites.Statuses ?? new Dictionary<string, SiteStatus>();
            // Sites are split by whether their state is Up; a null status map gives two empty
            // sets.
            var unhealthySiteIds = siteStatuses
                .Where(s => s.Value.SiteState != SiteState.Up)
                .Select(s => s.Key)
                .ToHashSet();
            var healthySiteIds = siteStatuses
                .Where(s => s.Value.SiteState == SiteState.Up)
                .Select(s => s.Key)
                .ToHashSet();
            // Hosts of healthy sites and of controllers form a case-insensitive exclusion set, so
            // a gateway host shared by site A (Up) and site B (Down) is not reported as failing to
            // the DNS cache.
            var healthyHosts = GetInfrastructureHosts(healthySiteIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
            healthyHosts.UnionWith(_siteStatusProvider.SiteConfig?.Controllers?.Select(ToHost).OfType<string>() ?? new List<string>());
            DnsCache.ReportConnectivity(GetInfrastructureHosts(unhealthySiteIds).Where(host => !healthyHosts.Contains(host)).ToList());

            foreach (var (siteId, siteStatus) in sites.Statuses ?? new Dictionary<string, SiteStatus>())
            {
                _siteConnectionTelemetry.ReportSiteStatus(siteId, siteStatus);
            }

            lock (_siteStatusProvider)
            {
                if (_updatedSites != null)
                {
                    Log.Debug("Got new sites updated. Ignoring queued.");
                }
                // Only the newest snapshot is kept, and ProcessInternalAsync applies it on its
                // next pass.
                _updatedSites = sites;
            }

            // Stored so that later connection-change events can report the same addresses.
            _ipV4 = ip4;
            _ipV6 = ip6;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        /// <summary>
        /// Collects the gateway and connection broker addresses of the given sites from the current
        /// config, reduced to host names, with unparsable ones and case-insensitive duplicates
        /// dropped.
        /// </summary>
        private List<string> GetInfrastructureHosts(HashSet<string> siteIds)
        {
            return (_siteStatusProvider.SiteConfig?.Sites ?? [])
                .Where(site => site.Id is not null && siteIds.Contains(site.Id))
                .SelectMany(site =>
                    (site.Gateways ?? [])
                        .Select(gateway => gateway.Address)
                        .Concat(site.ConnectionBrokers.Select(broker => broker.Address)))
                .Select(ToHost)
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// IP literals are returned unchanged. Any other address is parsed as the authority of an
        /// http URI to strip a port, so 'gw1:443' gives 'gw1'. Brackets that Uri.Host puts around
        /// IPv6 hosts are trimmed, and input that does not form a valid URI gives null.
        /// </summary>
        private static string? ToHost(string address)
        {
            if (IPAddress.TryParse(address, out _))
            {
                return address;
            }

            if (!Uri.TryCreate($"http://{address}", UriKind.Absolute, out var uri))
            {
                return null;
            }

            return uri.Host.Trim('[', ']');
        }

         private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
         {
             if (_siteStatusProvider.Suspended)
             {
                 Log.Debug("Ignoring site config update because this session is suspended");
                 return;
             }

             // A new config only marks the logic as Working; the next ProcessAsync pass pushes it
             // to the driver.
             Status = LogicStatus.Working;
         }

         private void VpnDriverOnConnectionChanged(bool connected)
         {
             if (_siteStatusProvider.Suspended)
             {
                 Log.Debug("Ignoring driver connection update because this session is suspended");
                 return;
             }
             // On disconnect, any queued snapshot is discarded and every site is marked
             // disconnected, under the same lock that guards _updatedSites.
             if (!connected)
             {
                 lock (_siteStatusProvider)
                 {
                     _updatedSites = null;
                     _siteStatusProvider.SetAllSitesDisconnected();
                 }
             }
             _connected = connected;
             OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
         }

        private void HandleLogLevelChanged(LogLevel logLevel)
        {
            // Only sets the flag; the level is sent on the next processing pass.
            _trySetLogLevel = true;
        }
    }
}
