/*
 * Connects a VPN deployment to a native local proxy reached through SdpProxyWrapper, and keeps the
 * OS proxy settings in step with it. The constructor configures the native instance and runs its
 * blocking loop on a background thread. DeployAsync or Restart then builds one VpnProxySite per
 * deployed site and connects each on its own thread; each connected site is registered as a native
 * gateway with its routes, and afterwards DNS and PAC settings are pushed. Native code calls back
 * through static delegates that carry GCHandles to the site or to the device. Those callbacks
 * deliver control packets, closed tunnels (which trigger reconnection), log lines and PAC URL
 * changes. _keepConnecting and _pendingConnects coordinate the connect threads with redeploy and
 * Logout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy
{
    public class ProxyVpnDevice : IVpnDevice
    {
        // My Sites status:
        private readonly Client.Logic.Components.Sites.Types.Sites _sites = new Client.Logic.Components.Sites.Types.Sites();
        // Vpn Sites status:
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
        /// <summary>
        /// Parsed deployment currently in force; null means nothing is deployed or Logout ran, and
        /// SetSiteStatus and ConnectSiteAsync return early on null.
        /// </summary>
        private VpnDeployment _vpnDeployment;
        /// <summary>
        /// Guards _redeploying so that DeployAsync and Restart flip it consistently. While it is
        /// true, VpnProxySiteClose does not trigger reconnection.
        /// </summary>
        private readonly object _redeployLock = new object();
        private bool _redeploying;
        /// <summary>
        /// Handle to the native proxy instance, created once in the constructor and passed to every
        /// SdpProxyWrapper call.
        /// </summary>
        private readonly IntPtr _proxyPtr;
        private readonly Thread _sdpProxyThread;

        /// <summary>
        /// The static fields are shared by all instances because the static ProxyPacUpdated
        /// callback reads them. Each constructor call overwrites the first two.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig;
        private static OsProxyConfig _currentOsProxyConfig = null;
        private static string _currentPacUrl = string.Empty;
        /// <summary>
        /// Set by RedeployAsync while sites connect so PAC URL updates are only recorded in
        /// _currentPacUrl; the last URL is applied once the redeploy finishes.
        /// </summary>
        private static bool _proxyPacUpdateDisabled = false;

        /// <summary>
        /// PAC script the OS had at creation, handed to the native proxy once. _enforcePacScript is
        /// the last policy script pushed, kept to avoid pushing the same script twice.
        /// </summary>
        private readonly string _currentPacScript = string.Empty;
        private string _enforcePacScript = string.Empty;

        /// <summary>
        /// The raw deployment inputs are kept so that DeployAsync can detect an unchanged call by
        /// plain string comparison.
        /// </summary>
        private string _jsonDeployment;
        private string _p12;
        private string _ca;
        private string _ip4;
        private string _ip6;
        private bool _proxyRunning;

        /// <summary>
        /// Cleared by Logout to stop retry loops, reconnects and the redeploy wait. Volatile
        /// because connect threads poll it.
        /// </summary>
        private volatile bool _keepConnecting = true;
        /// <summary>
        /// Number of ReconnectSite threads still inside ConnectSiteAsync; changed only with
        /// Interlocked and read by the RedeployAsync wait loop.
        /// </summary>
        private int _pendingConnects;

        private const string _debugName = "VPN Proxy Device";
        /// <summary>
        /// Used as the only DNS server when search domains are configured but no DNS server is.
        /// </summary>
        private const string _dnsPolicyFallbackServer = "169.254.254.169";

        /// <summary>
        /// Private because CreateAsync must first clean the OS PAC URL and fetch the PAC script.
        /// Every native setting is applied before the loop thread starts.
        /// </summary>
        private ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig, OsProxyConfig currentOsProxyConfig, string currentPacScript, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10 )
        {
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();

            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            // Each listen port is passed with maxListenPorts as a range. The defaults are 3128 for
            // proxy traffic and 3198 for the PAC server, each with 10.
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current Log.Level is passed as an int so the native side can filter before
            // calling back. ProxyLog maps that int back to LogLevel.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, IntPtr.Zero);
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);

            _proxyRunning = false;
            _proxyAutoConfig = proxyAutoConfig;
            _currentOsProxyConfig = currentOsProxyConfig;
            _currentPacScript = currentPacScript;

            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            ///
            /// Only one system proxy is configured, that said, we configure sdp-proxy
            /// to forward all non matching traffic to that proxy
            ///
            if (_currentOsProxyConfig.HttpProxy.IsEnabled == true && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }

            ///
            /// Add retaining exceptions 
            ///
            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // ProxyOverride is a ';'-separated list. The "<local>" entry is skipped, and every
                // other entry is handed over verbatim as a no-proxy regular expression.
                foreach (var noProxyExpr in _currentOsProxyConfig.ProxyOverride.Split(';'))
                {
                    if (noProxyExpr != "<local>")
                    {
                        Log.Info("Not using any proxy for hostnames or IPs matching: " + noProxyExpr);
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, noProxyExpr);
                    }
                }
            }

            Log.Info("Running Evsatix Sdp Proxy");
            // sdp_proxy_run blocks, so it runs on its own background thread. That thread does not
            // keep the process alive.
            _sdpProxyThread = new Thread(SdpProxyLoop)
            {
                IsBackground = true
            };

            _sdpProxyThread.Start();
        }
        /// <summary>
        /// Resolves the OS proxy configuration before construction, because the constructor cannot
        /// await the PAC script download. A null proxyAutoConfig falls back to NullProxyAutoConfig.
        /// </summary>
        public static async Task<ProxyVpnDevice> CreateAsync(
            IProxyAutoConfig proxyAutoConfig = null,
            string listenHost = "localhost",
            ushort listenPort = 3128,
            ushort listenPacScriptPort = 3198,
            sbyte maxListenPorts = 10)
        {
            var resolvedProxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();

            var currentOsProxyConfig = resolvedProxyAutoConfig.GetOsProxyConfig();

            ///
            /// Sdp proxy quits after 5 seconds without serving anything. 
            /// This happens if the system keeps the registered PAC Url causing the service to keep trying to reach it. 
            /// 
            if (currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") &&
                currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                currentOsProxyConfig.AutoConfigUrl = string.Empty;
                currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                resolvedProxyAutoConfig.SetOsProxyConfig(currentOsProxyConfig);
            }

            // Fetched from the possibly cleared config. The result becomes the constructor's
            // _currentPacScript.
            var currentPacScript = await currentOsProxyConfig
                .GetProxyAutoConfigScriptAsync()
                .ConfigureAwait(false);

            return new ProxyVpnDevice(
                resolvedProxyAutoConfig,
                currentOsProxyConfig,
                currentPacScript,
                listenHost,
                listenPort,
                listenPacScriptPort,
                maxListenPorts);
        }

        /// <summary>
        /// Stops the native loop, waits for its thread, then frees the native instance. This only
        /// happens when the loop is still marked running and the handle is non-zero.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info($"Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info($"Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info($"SdpProxy loop thread stopped.");
            }
        }

        public string Ip6 { get => _ip6; }
        public string Ip4 { get => _ip4; }
        public bool IsRedeploying { get => _redeploying; }
        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

        /// <summary>
        /// Connection is driven by DeployAsync and Restart, so this interface member has no work to
        /// do.
        /// </summary>
        public void Connect()
        { }

        ///
        /// Callback for control channel messages
        ///
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;

        /// <summary>
        /// Native control-packet callback. Param is the GCHandle to the VpnProxySite allocated in
        /// ConnectSiteAsync. The native buffer is copied into a managed array of len bytes before
        /// the site handles it. Holding the delegate in a static field keeps it reachable while
        /// native code holds it.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            var handle = GCHandle.FromIntPtr(param);
            var vpnSite = (VpnProxySite)handle.Target;

            Log.Debug($"Vpn Control Packet Received on site: '{vpnSite?.Name}' ControlPacketLen: {len}");

            var bufArray = new byte[len];
            Marshal.Copy(buf, bufArray, 0, len);
            vpnSite?.HandleControlPacket(bufArray, len, true);
        }
        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        ///
        /// Callback for dead control channels that is going to trigger reconnection
        ///
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;

        /// <summary>
        /// Native close callback; param is the GCHandle to this device and id is the ProxySiteId
        /// returned by sdp_proxy_add_gateway. During a redeploy, or for an id no longer in
        /// _vpnProxySites, nothing happens. Otherwise the site is reported Down and reconnected.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if (param != IntPtr.Zero)
            {
                var handle = GCHandle.FromIntPtr(param);
                var proxyDevice = (ProxyVpnDevice)handle.Target;
                var vpnSite = proxyDevice?.GetProxySiteByVpnId(id);
                if (proxyDevice?.IsRedeploying == false && vpnSite != null)
                {
                    Log.Info("Vpn Site '" + vpnSite.Name + "' closed. Reconnecting.");
                    proxyDevice.SetSiteStatus(vpnSite.Name, string.Empty, string.Empty, string.Empty,
                        VpnSiteStatus.Down,
                        VpnErrorCode.None,
                        null);
                    proxyDevice.ReconnectSite(vpnSite);
                }
            }
        }

        ///
        /// Sdp proxy error log callback (ignores params)
        ///
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;

        /// <summary>
        /// The param argument is ignored; every message goes to the error log with the device's
        /// debug name.
        /// </summary>
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }

        ///
        /// Sdp proxy log callback
        ///
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;

        /// <summary>
        /// The level arrives as a raw int. Values outside the LogLevel cases are logged as warnings
        /// prefixed with "Invalid Log Level".
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            switch ((LogLevel)level)
            {
                case LogLevel.Debug:
                    Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
                    break;
            }
        }

        ///
        /// Sdp proxy pac url updated callback
        ///
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

        /// <summary>
        /// Always records a non-empty PAC URL from the native proxy, but writes it to the per-user
        /// OS settings only when updates are not disabled. An empty URL is ignored entirely.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;
                if (!_proxyPacUpdateDisabled)
                {
                    Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);

                    // A fresh OsProxyConfig holds only the PAC URL settings, so whatever else
                    // SetOsProxyConfig writes comes from its defaults.
                    OsProxyConfig currentOsProxyConfig = new OsProxyConfig
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true,
                    };

                    _proxyAutoConfig?.SetOsProxyConfig(currentOsProxyConfig);
                }
            }
        }

        ///
        /// Lookup usage
        ///
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            // Linear scan by ProxySiteId; returns null when no registered site has that id,
            // including after Logout or a redeploy cleared the map.
            lock (_vpnProxySites)
            {
                foreach (var site in _vpnProxySites)
                {
                    if (site.Value.ProxySiteId == id)
                    {
                        return site.Value;
                    }
                }
            }

            return null;
        }

        ///
        /// Packet handling not supported in proxy mode
        ///
        public bool WritePacket(byte[] pkt, int len)
        {
            // Always reports success; in proxy mode traffic flows through the native proxy, not
            // through written packets.
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// Converts one site report into status entries and copies them into _sites.Statuses. It
        /// then raises OnSiteStatusChanged with the whole map and the current addresses, still
        /// inside the lock. It is ignored when no deployment is active or the site name is null.
        /// </summary>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string natMode = null)
        {
            ///
            /// Deployment had been aborted
            ///
            if (_vpnDeployment == null)
            {
                return;
            }

            if (site == null)
            {
                Log.Warn("SetSiteStatus called with null site; skipping.");
                return;
            }

            Log.Info($"Update Site Status '{site}' - Status: {status}");

            lock (_sites)
            {
                foreach (var kv in SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode, natMode))
                {
                    var vpnSiteKey = kv.Key;
                    var vpnSiteValue = kv.Value;
                    var statuses = _sites.Statuses;
                    // Without a Statuses map the entries are dropped, but the event below is still
                    // raised.
                    if (statuses is null)
                    {
                        continue;
                    }
                    statuses[vpnSiteKey] = vpnSiteValue;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Redeploys in three tiers. Identical strings do nothing. A parsed deployment equal to the
        /// current one only stores the new strings, so credentials change without reconnecting.
        /// Anything else is stored and redeployed with _redeploying set.
        /// </summary>
        public async Task DeployAsync(string deploymentJson, string p12, string ca)
        {
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn($"Got bad deployment {deploymentJson} * {ca}");
                return;
            }
            ///
            /// Same P12 and CA and same JSON object
            ///
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                ///
                /// No change whatsoever
                ///
                return;
            }

            ///
            /// Same JSON object
            ///
            var newDeployment = deploymentJson.ToObject<VpnDeployment>();
            // A null parse result skips this branch and becomes the current deployment, so
            // RedeployAsync logs "Deploy nothing" and returns.
            if (newDeployment != null && newDeployment.Equals(_vpnDeployment))
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                return;
            }

            lock (_redeployLock)
            {
                _redeploying = true;
            }
            try
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = newDeployment;

                await RedeployAsync().ConfigureAwait(false);
            }
            finally
            {
                // Reset in finally so that an exception in RedeployAsync does not leave close
                // callbacks permanently suppressed.
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        ///
        /// Send control channel message to Server.
        ///
        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // To not show the auth token of IP and its type
            var msg = Regex.Replace(
                contract.ToJson(),
                "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"",
                "\"$1\":\"*\"");
            // The regex result is only logged. For example, "claimsToken":"abc" is logged as
            // "claimsToken":"*", while the unmasked contract.Message is what gets sent.
            var send = false;

            if (_vpnDeployment?.Sites == null)
            {
                Log.Info("SendToServer: no active deployment. Cannot send message.");
            }
            else if (contract.SiteId == null)
            {
                Log.Info("SendToServer called with null contract site ID. Cannot send message.");
            }
            else
            {
                lock (_vpnProxySites)
                {
                    // Send message to corresponding VpnProxySite
                    if (_vpnProxySites.TryGetValue(contract.SiteId, out var vpnProxySite))
                    {
                        Log.Debug($"SendToServer / {vpnProxySite.Name} : " + msg);
                        send = vpnProxySite.SendTo(contract.Message.ToJson());
                    }
                }
            }

            // An error is raised for any failure: no deployment, no site id, a site not yet
            // registered, or SendTo returning false. The SiteId, possibly null, is passed along.
            if (!send)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        ///
        /// Receive control channel message(s) from the server.
        ///
        public void SendTo(string site, string msg)
        {
            // Despite its name, this carries a reply from the server to listeners. The text is
            // parsed into a JsonNode and raised with its site name.
            Log.Debug("SendTo reply " + msg);
            var node = msg.ToObject<JsonNode>();
            OnControlChannelMessageReceived?.Invoke(site, node);
        }

        /// <summary>
        /// Returns at once if a redeploy is already running; otherwise it claims _redeploying
        /// before starting the worker. That blocks a second Restart and suppresses close-triggered
        /// reconnects until the worker finishes.
        /// </summary>
        public void Restart()
        {
            Log.Info($"Restarting connection with all sites");

            lock (_redeployLock)
            {
                ///
                /// Cannot restart a connection that has been restarted already and being
                /// in the middle of a re-deploy. Ignore this call.
                ///
                if (_redeploying)
                {
                    return;
                }
                _redeploying = true;
            }

            ///
            /// For native client, the driver is restarted from the ui, and this call is being
            /// called a middle of an entitlement refresh, which might be blocking for several
            /// seconds; therefore the redeploy task needs to be running in a thread
            /// 
            var thread = new Thread(() =>
            {
                try
                {
                    // With false, Logout only logs. The actual teardown of old sites happens in
                    // RedeployAsync through sdp_proxy_reset, and passing false keeps the existing
                    // status entries.
                    Logout(false);
                    Thread.Sleep(1000);
                    RedeployAsync(false).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });

            thread.Start();
        }

        /// <summary>
        /// With undeploy true and an active deployment, this tears everything down. It stops
        /// retries, forgets the deployment and credentials, and unregisters each site from the
        /// native proxy. It then marks every status disconnected and clears the maps before
        /// restoring the OS proxy settings.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout {nameof(undeploy)}={undeploy}");

            if (undeploy && _vpnDeployment != null)
            {
                var vpnDeployment = _vpnDeployment;

                // Cleared first so that connect threads, reconnects and the RedeployAsync wait
                // loop stop before the sites are unregistered.
                _keepConnecting = false;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;

                if (vpnDeployment?.Sites != null)
                {
                    lock (vpnDeployment.Sites)
                    {
                        Log.Debug("Sites Logout");
                        foreach (var site in vpnDeployment.Sites ?? new List<VpnSite>())
                        {
                            if (site.Name == null)
                            {
                                Log.Warn("Cannot unregister site with null name; skipping.");
                                continue;
                            }

                            if (_vpnProxySites.TryGetValue(site.Name, out var proxySite))
                            {
                                Log.Info($"Unregistering site '{site.Name}' from SdpProxy");
                                // The native gateway is removed before the site's own logout and
                                // tunnel close, with a 500 ms pause between them.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                                Thread.Sleep(500);
                                proxySite.Logout();
                                proxySite.CloseTunnel(true);
                            }
                        }
                    }
                }
                // Runs while _ip4 and _ip6 are already null, so listeners receive the disconnected
                // statuses without addresses.
                MarkAllSitesDown();

                lock (_sites)
                {
                    _sites.Statuses?.Clear();
                    _vpnProxySites.Clear();
                }

                // A policy marked persistent leaves its PAC URL in the OS settings. Otherwise the
                // configuration captured at creation, after any stale self-pointing URL was
                // cleared, is written back.
                if (vpnDeployment != null
                    && vpnDeployment.ProxyAutoConfigUrlPersist
                    && !string.IsNullOrEmpty(vpnDeployment.ProxyAutoConfigUrl))
                {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: " + $"'{vpnDeployment!.ProxyAutoConfigUrl}'");
                    OsProxyConfig currentOsProxyConfig = new OsProxyConfig
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = vpnDeployment.ProxyAutoConfigUrl
                    };

                    _proxyAutoConfig?.SetOsProxyConfig(currentOsProxyConfig);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig?.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }

            Log.Info("Logout finished");
        }

        /// <summary>
        /// Keeps every site key but resets its host, IP, NAT mode and error code and sets its
        /// status to "disconnected". It then raises OnSiteStatusChanged.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var site in _sites.Statuses ?? new Dictionary<string, SiteStatus>())
                {
                    site.Value.Host = null;
                    site.Value.Ip = null;
                    site.Value.NatMode = null;
                    site.Value.Status = "disconnected";
                    site.Value.VpnErrorCode = VpnErrorCode.None;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// With newSites true, the status map is rebuilt with one fresh SiteStatus per named site.
        /// Restart passes false to keep the existing entries. The redeploy resets the native
        /// gateways and starts a connect thread per site. It waits for the first registration, then
        /// configures DNS and the PAC settings.
        /// </summary>
        private async Task RedeployAsync(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses?.Clear();
                    foreach (var entry in _vpnDeployment.Sites ?? new List<VpnSite>())
                    {
                        if (entry.Name == null)
                        {
                            Log.Warn("Cannot redeploy site with null name. Skipping.");
                            continue;
                        }
                        _sites.Statuses?[entry.Name] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites?.Count} sites");

            string ip4 = null;
            string ip6 = null;
            ///
            /// reset current gateways and routes
            ///
            _keepConnecting = true;
            lock (_vpnProxySites)
            {
                // Only when sites were registered is the native proxy reset and each old site
                // logged out and closed. Its routes are not removed one by one.
                if (_vpnProxySites.Count > 0)
                {
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    Thread.Sleep(500);
                    foreach (var oldSite in _vpnProxySites.Values)
                    {
                        oldSite.Logout();
                        oldSite.CloseTunnel(false);
                    }
                    _vpnProxySites.Clear();
                }
            }

            foreach (var entry in _vpnDeployment?.Sites ?? new List<VpnSite>())
            {
                if (ip4 == null)
                {
                    ip4 = entry.Ip4;
                }
                if (ip6 == null)
                {
                    ip6 = entry.Ip6;
                }

                Log.Info($"Site '{entry.Name}' Dynamic routes: {entry.EntitlementBasedRouting}");
                var siteProxy = new VpnProxySite(entry, this);
                ReconnectSite(siteProxy);
                _ip4 = ip4;
                _ip6 = ip6;
            }

            Log.Info($"Allocated IPv4: {_ip4} IPv6: {_ip6}");
            // From here until DNS is configured, PAC URL callbacks only record the URL.
            _proxyPacUpdateDisabled = true;
                    
            ///
            /// wait until a site is registered, no connect is pending, or logout
            ///
            bool anyEmpty = true;
            
            // Polls every 500 ms, and at least once, until one site is registered, no connect
            // thread is pending, or Logout cleared _keepConnecting. Failed connects alone end the
            // wait once every thread has finished.
            do
            {
                lock(_vpnProxySites)
                {
                    anyEmpty = _vpnProxySites.Count == 0;    
                }
                Thread.Sleep(500);
            
            } while (anyEmpty && _keepConnecting && Volatile.Read(ref _pendingConnects) > 0);

            // Logout has already restored the proxy settings and cleaned up.
            if (!_keepConnecting)
            {
                // Re-enabled without replaying the URL because Logout already restored the OS
                // settings.
                _proxyPacUpdateDisabled = false;
                return;
            }

            var  dnsRewriteEnabled = false;
            var  dnsSearchDomains = false;
            var  dnsServers = new List<string>();
            var  dnsDomains = new List<string>();
            
            // Only IPv4 servers (no ':') become default servers, and only when the deployment gave
            // the device an IPv4 address.
            foreach (var dnsServer in _vpnDeployment?.DnsServers ?? new List<string>())
            {
                if (dnsServer.IndexOf(':') == -1 && _ip4 != null)
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                    dnsServers.Add(dnsServer);
                    Log.Info($"Default DNS Server: {dnsServer}");
                }
            }
            foreach (var dnsDomain in _vpnDeployment?.SearchDomains ?? new List<string>())
            {
                var dnsServer = string.Empty;
                string dnsDomainOut = dnsDomain;
                
                // A "dns.server.<address>.<domain>" entry binds a domain to a server and turns on
                // the DNS rewriter. The full original entry goes into dnsDomains, while only the
                // domain part becomes a search domain.
                if (dnsDomain.StartsWith("dns.server."))
                {
                    dnsRewriteEnabled = true;
                    var offset = "dns.server.".Length;
                    if (dnsDomain.IndexOf(':', offset) == -1)
                    {
                        var i = 0;
                        var j = offset;
                        while (i < 4 && (j = dnsDomain.IndexOf('.', j + 1)) != -1)
                        {
                            i++;
                        }
                        dnsDomainOut = dnsDomain.Substring(j + 1);
                        dnsServer = dnsDomain.Substring(offset, j - offset);
                        dnsDomains.Add(dnsDomain);
                    }
                    else 
                    {
                        ///
                        /// IPv6 address
                        ///
                        var j = dnsDomain.IndexOf('.', offset);
                        // An IPv6 address contains no '.', so the first one ends it.
                        // "dns.server.fd00::1.corp" gives server "fd00::1" and domain "corp"; with
                        // no '.' at all the entry is rejected.
                        if (j != -1)
                        {
                            dnsDomainOut = dnsDomain.Substring(j + 1);
                            dnsServer = dnsDomain.Substring(offset, j - offset);
                            dnsDomains.Add(dnsDomain);
                        }
                        else 
                        {
                            dnsDomainOut = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + dnsDomain);
                        }
                    }
                }

                if (dnsDomainOut != string.Empty)
                {
                    // "dns.server.<address>.default" makes the address a default DNS server.
                    // "dns.server.<address>.nxdomain" is skipped, and any other domain is added as
                    // a search domain.
                    if (dnsDomainOut == "default" && dnsServer != string.Empty)
                    {
                        Log.Info("Found special DNS domain .default");
                        Log.Info($"Default DNS Server: {dnsServer}");
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                        dnsServers.Add(dnsServer);
                    }
                    else if (dnsDomainOut == "nxdomain" && dnsServer != string.Empty)
                    {
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        dnsSearchDomains = true;
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, dnsDomainOut);
                        if ( dnsServer != string.Empty)
                        {
                            Log.Info($"DNS Server {dnsServer} will be used for Domain: {dnsDomainOut}");
                        }
                        else 
                        {
                            Log.Info($"DNS Domain {dnsDomainOut} added");
                        }
                    }
                }
            }
            ///
            /// If there is a search domain and not a dns server, add
            /// dummy dns server. Avoid using the fake server of proxy anyways
            /// 
            if (dnsServers.Count == 0 & dnsSearchDomains && _ip4 != null)
            {
                // Reached only when a search domain exists, no default server was found and the
                // device has IPv4.
                Log.Info($"No default DNS Server configured. Using fallback DNS Server: {_dnsPolicyFallbackServer}");
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                dnsServers.Add(_dnsPolicyFallbackServer);
            }

            var dnsServersList = string.Join(',', dnsServers);
            var dnsDomainsList = string.Join(',', dnsDomains);

            // The rewriter receives the default servers and the original "dns.server." entries as
            // comma-joined lists.
            if (dnsRewriteEnabled == true)
            {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServersList, dnsDomainsList);
            }

            // Re-enables PAC updates and replays the last URL the native proxy reported, applying
            // any update recorded during the redeploy.
            _proxyPacUpdateDisabled = false;
            ProxyPacUpdated(_currentPacUrl);

            // A policy PAC URL is downloaded and its script pushed into the native proxy only when
            // it differs from the last script pushed. Without a policy URL the remembered script
            // is cleared, so a later policy URL is always pushed.
            if (!string.IsNullOrEmpty(_vpnDeployment?.ProxyAutoConfigUrl))
            {
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                OsProxyConfig CurrentOsProxyConfig = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
                };
                var pacScript = await CurrentOsProxyConfig.GetProxyAutoConfigScriptAsync().ConfigureAwait(false);
                Log.Debug("Pac File Content " + pacScript);
                if (_enforcePacScript != pacScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacScript);
                    _enforcePacScript = pacScript;
                }
            }
            else
            {
                _enforcePacScript = string.Empty;
            }
        }

        /// <summary>
        /// Does nothing after Logout. A site that is already registered is first removed from the
        /// native proxy, and its tunnel is closed. The connect then runs on a background thread,
        /// counted in _pendingConnects from before it starts until ConnectSiteAsync returns.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if(!_keepConnecting)
            {
                return;
            }
            ///
            /// Possible reconnection. Delete site
            /// if is already registered by SdpProxy
            /// 
            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info($"Reconnecting to Site: '{site.Name}'");
            }

            Interlocked.Increment(ref _pendingConnects);
            var thread = new Thread(() =>
            {
                try
                {
#pragma warning disable VSTHRD002 // avoid sync-over-async
                    ConnectSiteAsync(site).ConfigureAwait(false).GetAwaiter().GetResult();
#pragma warning restore VSTHRD002 // avoid sync-over-async
                }
                finally
                {
                    Interlocked.Decrement(ref _pendingConnects);
                }
            })
            {
                IsBackground = true
            };

            thread.Start();
            // A 50 ms pause after each thread start spaces out the connects that RedeployAsync
            // starts in sequence.
            Thread.Sleep(50);
        }

        private async Task ConnectSiteAsync(VpnProxySite site)
        {
            if (site.Name == null)
            {
                Log.Warn("Cannot connect to a site with a null name; skipping.");
                return;
            }

            if (_vpnDeployment == null)
            {
                Log.Info($"Deployment had been aborted. Aborting connection to site {site.Name}");
                return;
            }

            // Credentials are read once into locals. A Logout that clears the fields mid-loop ends
            // the loop through _keepConnecting rather than by changing them under a running
            // attempt.
            var p12 = _p12;
            var ca = _ca;

            if (p12 == null || ca == null)
            {
                Log.Info($"Credentials cleared. Aborting connection to site {site.Name}");
                return;
            }

            // Certificate errors are retried five times, 5 seconds apart. The sixth reports the
            // site Down with that error and stops, while any other error is retried every 2
            // seconds until Logout.
            var certFailuresCount = 0;
            const int retryLimit = 5;

            while (_keepConnecting)
            {
                VpnErrorCode errorCode = await site.ConnectAsync(p12, ca).ConfigureAwait(false);

                if (errorCode == VpnErrorCode.None)
                {
                    Log.Info($"Site '{site.Name}' connected. Registering in SdpProxy");

                    // The site and device handles are passed to the native gateway as callback
                    // parameters for VpnProxySiteHandlerControlPacket and VpnProxySiteClose.
                    var siteHandle = GCHandle.Alloc(site);
                    var handle = GCHandle.Alloc(this);
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? string.Empty, site.Ip4 ?? string.Empty, site.Ip6 ?? string.Empty, site.Tunnel, vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle), vpnCloseCallback, GCHandle.ToIntPtr(handle));
                    Log.Info($"Site '{site.Name}' registered in SdpProxy");

                    ///
                    /// Only register site when is ready for routes
                    /// 
                    if (site.Name == null)
                    {
                        Log.Warn("Cannot register site with null name in _vpnProxySites; skipping.");
                    }
                    else
                    {
                        // The site enters _vpnProxySites only after native registration. From then
                        // on GetProxySiteByVpnId, SendToServer and the RedeployAsync wait loop can
                        // see it.
                        lock (_vpnProxySites)
                        {
                            _vpnProxySites[site.Name] = site;
                        }
                    }

                    ///
                    /// Register static routes already in Proxy boot in
                    /// order to have it when logout-redeploy cycle is repeated
                    /// 
                    Log.Info($"Registering routes for '{site.Name}'");
                    foreach (var route in site.Routes ?? new List<string>())
                    {
                        var routeAddresses = route.Split('/');
                        if ((routeAddresses[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (routeAddresses[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug($"Site '{site.Name}' Static route: " + route);
                        }
                    }

                    foreach (var excludedRoute in site.ExcludedRoutes)
                    {
                        var routeAddresses = excludedRoute.Split('/');
                        if ((routeAddresses[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (routeAddresses[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, excludedRoute);
                            Log.Debug($"Site '{site.Name}' Excluded route: " + excludedRoute);
                        }
                    }

                    foreach (var route in site.DynamicRoutes)
                    {
                        var routeAddresses = route.Split('/');
                        if ((routeAddresses[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (routeAddresses[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug($"Site '{site.Name}' Dynamic route: " + route);
                        }
                    }

                    /// Sdp Proxy Connected
                    break;
                }

                // Reached only on failure. A wait cut short by Logout falls through to the final
                // break, ending the attempt.
                switch (errorCode)
                {
                    /*
                     * Certificate errors can be caused by (in order of likeliness):
                     * 1. cert expired
                     * 2. cert revoked
                     * 3. time skew on client machine
                     * 4. poor computer performance/network connectivity
                     */
                    case VpnErrorCode.BadClientCertificate:
                    case VpnErrorCode.BadServerCertificate:
                    case VpnErrorCode.BadCACertificate:
                    case VpnErrorCode.ServerNameError:
                    case VpnErrorCode.CrlMissing:
                    case VpnErrorCode.CrlCertRevoked:
                        // The counter is not reset by other errors, so it counts certificate
                        // failures over the whole loop.
                        certFailuresCount++;
                        if (certFailuresCount <= retryLimit)
                        {
                            Log.Warn($"SSL Error ({errorCode}) while connecting with site. Certificate errors can be caused by expired certificates, clock skew or network issues. Retrying connection. Attempt {certFailuresCount}/{retryLimit}");
                            if (SleepWithCancellation(5000))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                            SetSiteStatus(site.Name, null, null, null, VpnSiteStatus.Down, errorCode, null);
                        }
                        break;
                    default:
                        if (SleepWithCancellation(2000))
                        {
                            continue;
                        }
                        break;
                }
                
                /// Cancel Call
                break;
            }
        }

        ///
        /// supporting daynamic route changes
        /// 
        public void AddSiteRoute(long siteId, string routeIp4)
        {
            // The route must contain '/'. Without it, routeAddresses[1] throws
            // IndexOutOfRangeException, and nothing is sent to the native proxy.
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeAddresses = routeIp4.Split('/');

                Log.Debug($"Adding route {routeIp4} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, routeAddresses[0], routeAddresses[1], siteId);
            }
        }

        /// <summary>
        /// Same "address/prefix" split as AddSiteRoute, but the result is registered as an excluded
        /// route for the site.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string routeIp4)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeAddresses = routeIp4.Split('/');

                Log.Debug($"Adding Excluded route {routeIp4} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, routeAddresses[0], routeAddresses[1], siteId);
            }
        }

        /// <summary>
        /// Removes a route previously added with the same site id and "address/prefix" string.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string routeIp4)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeAddresses = routeIp4.Split('/');

                Log.Debug($"Removing route {routeIp4} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, routeAddresses[0], routeAddresses[1], siteId);
            }
        }

        /// <summary>
        /// Counterpart of AddSiteExcludedRoute, splitting the string the same way.
        /// </summary>
        public void RemoveSiteExcludedRoute(long siteId, string routeIp4)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeAddresses = routeIp4.Split('/');

                Log.Debug($"Removing Excluded route {routeIp4} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, routeAddresses[0], routeAddresses[1], siteId);
            }
        }

        /// <summary>
        /// Runs on the background thread started by the constructor. _proxyRunning stays true while
        /// sdp_proxy_run blocks, and the finalizer relies on it. A non-zero return throws on this
        /// thread, where nothing here catches it.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero && SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                throw new ApplicationException("SdpProxy Aborted!");
            }
            _proxyRunning = false;
        }

        /// <summary>
        /// Sleeps in slices of at most 100 ms so that Logout is noticed within about 100 ms. A 5000
        /// ms wait is 50 slices. Returns true only if the full wait ended with connecting still
        /// allowed.
        /// </summary>
        private bool SleepWithCancellation(int milliseconds)
        {
            while (milliseconds > 0 && _keepConnecting)
            {
                var sleepMs = Math.Min(100, milliseconds);
                Thread.Sleep(sleepMs);
                milliseconds -= sleepMs;
            }
            return _keepConnecting;
        }
    }
}
