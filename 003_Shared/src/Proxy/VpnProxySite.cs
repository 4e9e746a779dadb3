/*
 * Keeps one VPN site's tunnel to a gateway and speaks a small binary control protocol over it.
 * ConnectAsync picks a gateway by weight and health, resolves its host and opens the tunnel
 * through SslWrapper; CloseTunnel tears it down. HandleControlPacket takes each control packet
 * from the tunnel: it answers pings, reports readiness, passes JSON-RPC text to the device,
 * reassembles fragments and reconciles dynamic routes. SendTo goes the other way, framing JSON-RPC
 * text, compressing it when large and splitting it into fragments beyond the 16-bit length field.
 * The tunnel handle, the current gateway and the fragment reassembly state live in fields shared
 * by these paths.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;

using Shared.Utility.Url;
using Shared.Vpn;
using System.Net;
using System.Linq;
using System.Net.Sockets;

namespace Shared.Proxy
{
    public class VpnProxySite
    {
        /// <summary>
        /// Device that receives site status, JSON-RPC text, reconnect requests and route changes
        /// from this site.
        /// </summary>
        private ProxyVpnDevice vpn;
        private const string _debugName = "VPN Proxy Site";
        /// <summary>
        /// A control header is 4 bytes: byte 0 is the packet type, byte 1 the subtype, bytes 2-3
        /// the big-endian data length.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// A fragment header follows the control header: the original subtype, the compression
        /// byte, then a 4-byte big-endian count of bytes still to follow after this fragment.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// 65529 + the 6-byte fragment header = 65535, the most the 2-byte length field can carry.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529;
        /// <summary>
        /// 65539 bytes: one full fragment with both headers, the size of SendTo's reusable fragment
        /// buffer.
        /// </summary>
        private const int MAX_PACKET_SIZE = MAX_FRAGMENT_DATA_LEN + CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE;

        /// <summary>
        /// Value written to byte 0 of every control packet this class builds.
        /// </summary>
        private const byte VpnTypeCtrl = 250;

        private const byte VpnSubTypeReady = 0;
        private const byte VpnSubTypeStatistics = 1;
        private const byte VpnSubTypePing = 2;
        private const byte VpnSubTypePong = 3;
        private const byte VpnSubTypeRulesInPlace = 4;
        private const byte VpnSubTypeRoutes = 5;
        private const byte VpnSubTypeIpStates = 6;
        private const byte VpnSubTypeJsonRpc = 7;
        private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;
        private const byte VpnSubTypeExcludedRoutes = 10;

        private const byte Uncompressed = 0;
        private const byte ZlibCompression = 2;

        /// <summary>
        /// Handle returned by shim_connect; 0 means no open tunnel, and the other methods check it
        /// that way.
        /// </summary>
        private uint _tunnel = 0;
        // Replaced in Connect
        private VpnGateway? _currentVpnGateway = null;
        private string? _currentHost = null;
        private string? _currentIP = null;
        private string? _natMode = null;
        /// <summary>
        /// Set when the gateway sends RULES and cleared on every CloseTunnel.
        /// </summary>
        private bool _tunnelRulesReady = false;
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;
        /// <summary>
        /// Reassembly state for one fragmented message at a time; a position of 0 means no message
        /// is in progress.
        /// </summary>
        private byte[]? _fragmentPacket = null;
        private uint _fragmentPacketPos = 0;
        private uint _fragmentTotalLength = 0;
        private byte _fragmentSubtype = 0;
        private byte _fragmentCompression = 0;
        /// <summary>
        /// Routes learned from ROUTES packets, held apart from the configured Routes so they can be
        /// diffed on each update.
        /// </summary>
        private List<string> _dynamicRoutes;
        private List<string> _dynamicExcludedRoutes;

        /// <summary>
        /// Copies the site configuration. A missing ExcludedRoutes becomes an empty list, and
        /// ProxySiteId stays -1 until set through its property.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            this.vpn = vpn;

            _dynamicRoutes = new List<string>();
            _dynamicExcludedRoutes = new List<string>();
            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes ?? new List<string>();
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            ConnectionBrokers = site.ConnectionBrokers;
            ProxySiteId = -1;
        }

        public List<string> DynamicRoutes
        {
            get { return _dynamicRoutes; }
        }

        public List<string> DynamicExcludedRoutes
        {
            get { return _dynamicExcludedRoutes; }
        }

        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonPropertyName("Ip4"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? Ip4 { get; set; }

        [JsonPropertyName("Ip6"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? Ip6 { get; set; }

        [JsonPropertyName("Routes")]
        public List<string>? Routes { get; set; }

        [JsonPropertyName("Gateways")]
        public List<VpnGateway>? Gateways { get; set; }

        [JsonPropertyName("ExcludedRoutes")]
        public List<string>? ExcludedRoutes { get; set; }

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode? SpaConfigWithMode { get; set; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        [JsonPropertyName("ConnectionBrokers"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? ConnectionBrokers { get; set; }

        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

        /// <summary>
        /// Current tunnel handle, or 0 when none is open.
        /// </summary>
        public uint Tunnel
        {
            get { return _tunnel; }
        }

        /// <summary>
        /// Returns null for a null host and the host itself when it already parses as an IP
        /// address. Otherwise it returns one address picked at random from the DNS answer, or an
        /// empty string when the lookup fails with a socket or IO error.
        /// </summary>
        private async Task<string?> LookUpAsync(string? host)
        {
            if (host == null) return null;

            if (IPAddress.TryParse(host, out var _))
            {
                // We already got an address as input, skip lookup
                return host;
            }

            string? ip;

            try
            {
                IPHostEntry entry = await DNSLookup.ResolveAsync(host, 10).ConfigureAwait(false);
                Random rnd = new Random();
                ip = entry.AddressList[rnd.Next(0, entry.AddressList.Length)].ToString();

            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                ip = "";
            }
            catch (AggregateException ag)
            {
                // Handle treats the socket errors as handled and throws again if any inner
                // exception is of another type, so only lookups that failed with socket errors get
                // here.
                ag.Handle((e) =>
                {
                    if (e is SocketException)
                    {
                        SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                        return true;
                    }
                    return false;
                });
                ip = "";
            }
            catch (System.IO.IOException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                ip = "";
            }

            return ip;
        }

        /// <summary>
        /// Weighted random choice among gateways that were not marked dead in the last 30 seconds
        /// and that report the fewest unhealthy apps. With eligible weights 3 and 1, the sum is 4
        /// and the draw falls in 0..3: draws 0-2 pick the first gateway and draw 3 picks the
        /// second.
        /// </summary>
        private VpnGateway? PickGateway()
        {
            if (Gateways == null)
            {
                return null;
            }

            // Min skips null entries; if every entry is null, the result is null, the comparisons
            // below are false and nothing is eligible.
            uint? minUnhealthy = Gateways.Min(gw => gw?.AppsUnhealthy);

            int sum_weights = 0;
            foreach (VpnGateway gw in Gateways)
            {
                if (gw != null && DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 && gw.AppsUnhealthy <= minUnhealthy)
                {
                    sum_weights += gw.Weight;
                }
            }

            if (sum_weights > 0)
            {
                Random r = new Random();
                int draw = r.Next(0, sum_weights);
                // Walks the same filter a second time, building the running sum again until it
                // passes the draw.
                sum_weights = 0;
                foreach (VpnGateway gw in Gateways)
                {
                    if (gw != null && DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 && gw.AppsUnhealthy <= minUnhealthy)
                    {
                        sum_weights += gw.Weight;
                        if (sum_weights > draw)
                        {
                            return gw;
                        }
                    }
                }
            }

            // If no gateway was available, try one that previously appeared dead.
            foreach (VpnGateway gw in Gateways)
            {
                // DeadAt is MinValue for a gateway that has never failed or that ConnectAsync has
                // reset.
                if (gw?.DeadAt == DateTime.MinValue)
                {
                    return gw;
                }
            }

            // If we still didn't find one, use the one that was declared dead
            // the longest time ago.
            if (minUnhealthy == 0)
            {
                // Seeded with null, this keeps the gateway with the earliest DeadAt, the first of
                // any ties; a null entry never replaces a non-null best.
                return Gateways.Aggregate<VpnGateway, VpnGateway?, VpnGateway?>(null, (best, next) =>
                {
                    if (best != null && !(best.DeadAt > next?.DeadAt))
                        return best;
                    return next;
                }, best => best);
            }

            // Some gateway reports unhealthy apps, so this falls back to the one with the fewest,
            // keeping the first of any ties.
            return Gateways.Aggregate<VpnGateway, VpnGateway?, VpnGateway?>(null, (best, next) =>
            {
                if (best != null && !(best.AppsUnhealthy > next?.AppsUnhealthy))
                    return best;
                return next;
            }, best => best);
        }


        /// <summary>
        /// Connects to the gateway PickGateway chooses and reports the outcome to the device as
        /// Down or Connected. The driver's error code is returned, and GenericError when no gateway
        /// is available.
        /// </summary>
        public async Task<VpnErrorCode> ConnectAsync(string? p12, string? ca)
        {
            _currentVpnGateway = PickGateway();
            if (_currentVpnGateway == null)
            {
                vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.GenericError, null);
                return VpnErrorCode.GenericError;
            }

            // Clears the chosen gateway's health figures and dead mark, so a failed attempt stamps
            // a new DeadAt from now.
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            VpnDriverError vpnDriverError;

            var ip = await LookUpAsync(_currentVpnGateway.Hostname).ConfigureAwait(false);

            _currentIP = ip;
            // The hostname is passed on only when the lookup returned something else. A gateway
            // configured by literal IP gets an empty host, while a failed lookup keeps the
            // hostname with an empty IP.
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            _natMode = null;
            _tunnel = SslWrapper.shim_connect(
                Name,
                _currentHost!,
                _currentIP!,
                _currentVpnGateway.Port,
                30,
                tunnel: true,
                dtls: _currentVpnGateway.Protocol?.Equals("dtls") ?? false,
                quic: _currentVpnGateway.Protocol?.Equals("quic") ?? false,
                clientP12: p12,
                caCertificate: ca,
                SpaConfigWithMode?.Mode?.ToLower(),
                SpaConfigWithMode?.Name,
                SpaConfigWithMode?.Key,
                overrideSrcIp: null,
                clientVersion: Shared.Utility.Version.ApplicationVersion.Current().Version,
                ConnectionBrokers,
                out vpnDriverError);

            if (_tunnel == 0 || vpnDriverError.VpnErrorCode != VpnErrorCode.None)
            {
                // A fresh DeadAt keeps PickGateway from choosing this gateway for the next 30
                // seconds.
                _currentVpnGateway.DeadAt = DateTime.Now;
                _natMode = null;
                vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, vpnDriverError.VpnErrorCode, null);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {vpnDriverError.ToLogString()}"));
                // A failure can still leave a non-zero handle, which is released here so that
                // _tunnel is 0 again.
                if (_tunnel != 0)
                {
                    SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                // NAT mode is read only after a successful connect and is repeated in every later
                // status report from this site.
                _natMode = SslWrapper.shim_get_nat_mode(_tunnel);
                vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None, _natMode);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }

            return vpnDriverError.VpnErrorCode;
        }

        public void Logout()
        {
            if (_tunnel != 0)
            {
                Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
            }
        }

        /// <summary>
        /// Reports the site Down unless sendStatus is false, and always clears the rules-ready
        /// flag, even when no tunnel is open.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            // Indicate the connection is down
            if (sendStatus)
            {
                _natMode = null;
                vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None, null);
            }

            _tunnelRulesReady = false;

            if (_tunnel == 0)
            {
                return;
            }

            Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));
            // The field is zeroed before the disconnect, so anything that reads Tunnel during or
            // after the close sees 0.
            uint tunnel = _tunnel;
            _tunnel = 0;

            SslWrapper.shim_disconnect(tunnel);
            _natMode = null;
        }

        /*
         * Address types
         *     addr[0] != 0 && Not loopback ([0] == 127)
         *     IPv4: Not Broadcast ( 255.255.255.255 )
         *     IPv6: Not masked by ff00::/8 (multicast)
         *     IPv6: Not masked by fe80::/10 (link local)
         *     IPv6: Not masked by 2001::/32 (Teredo prefix)
         *     IPv6: Not masked by 2001:20::/28 (ORCHIDv2 prefix)
         *     IPv6: Not unspecified address ( :: ) or loopback address ( ::1 )
         */

        private static bool IsIpv4Routable(byte[] addr)
        {
            return
              (addr[0] != 0) && // Zero 
              (addr[0] != 127) && // Loopback
              (addr[0] != 255 || addr[1] != 255 || addr[2] != 255 || addr[3] != 255) &&
              ((addr[0] & 0xF0) != 0xE0) && // Multicast
              !(addr[0] == 169 && addr[1] == 254); // Link Local
        }


        /// <summary>
        /// Expects exactly 16 bytes. Rejects multicast, fe80::/10, the two 2001 prefixes, :: and
        /// ::1; for fe80 the second byte 0x80 &amp; 0xC0 = 0x80 matches.
        /// </summary>
        private static bool IsIpv6Routable(byte[] addr)
        {
            if (addr[0] == 0xFF || // Multicast
            (addr[0] == 0xFE && // Link Local
              (addr[1] & 0xC0) == 0x80) ||
            (addr[0] == 0x20 && // Teredo prefix
              addr[1] == 0x01 && addr[2] == 0x00 && addr[3] == 0x00) ||
            (addr[0] == 0x20 && // ORCHIDv2 prefix
              addr[1] == 0x01 && addr[2] == 0x00 && (addr[3] & 0xF0) == 0x20))
            {
                return false;
            }
            // i ends at the index of the first non-zero byte: 16 for ::, and 15 with a last byte
            // of 1 for ::1.
            int i = 0;
            for (; i < 16; ++i)
            {
                if (addr[i] != 0)
                {
                    break;
                }
            }
            if (i == 16 || (i == 15 && addr[15] == 1))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dispatches one control packet on its subtype in byte 1. With checkHeader, the 2-byte
        /// length must match exactly: for len 9, bytes 2-3 must read 0,5. Without it, the data
        /// length is taken as len minus the header, which is how reassembled fragments are passed
        /// back in.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            int data_len;
            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }
            if (checkHeader)
            {
                data_len = packet[2] * 256 + packet[3];
                if (CTRL_MSG_HDR_SIZE + data_len != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return;
                }
            }
            else
            {
                data_len = len - CTRL_MSG_HDR_SIZE;
            }

            // Subtypes with no case here are dropped without a log.
            switch (packet[1])
            {
                case VpnSubTypeReady:
                    Log.Debug(_debugName.CreateCallerLog($"READY"));
                    // READY moves the site from Connected to Up with the same gateway details.
                    vpn.SetSiteStatus(Name, _currentVpnGateway?.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None, _natMode);
                    break;
                case VpnSubTypePing:
                    Log.Debug(_debugName.CreateCallerLog($"PING"));
                    // The ping is answered by rewriting its subtype in place and echoing the whole
                    // packet back at the same length.
                    packet[1] = VpnSubTypePong;
                    SslWrapper.shim_write(_tunnel, packet, len, 0);
                    Log.Debug(_debugName.CreateCallerLog($"Sent PONG back"));
                    break;
                case VpnSubTypePong:
                    Log.Debug(_debugName.CreateCallerLog($"PONG"));
                    break;
                case VpnSubTypeRulesInPlace:
                    {
                        Log.Debug(_debugName.CreateCallerLog($"RULES"));
                        _tunnelRulesReady = true;
                        break;
                    }
                case VpnSubTypeJsonRpc:
                    Log.Debug(_debugName.CreateCallerLog($"JSONRPC"));
                    // At least the compression byte and one byte of text are needed.
                    if (data_len < 2)
                    {
                        Log.Debug(_debugName.CreateCallerLog($"Empty JSONRPC Packet."));
                        break;
                    }
                    byte comp = packet[CTRL_MSG_HDR_SIZE];
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{comp}'"));
                    byte[] buf = packet;
                    int pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    data_len -= CTRL_COMPRESSION_HDR_SIZE;
                    if (comp != Uncompressed)
                    {
                        if (comp == ZlibCompression)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));

                            // Decompression goes into a new buffer 64 times the compressed size; a
                            // negative result drops the message.
                            buf = new byte[data_len * 64];
                            data_len = SslWrapper.shim_unpack(comp, packet, pos, data_len, buf, buf.Length);
                            if (data_len < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                                break;
                            }
                            pos = 0;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            break;
                        }
                    }

                    // The text starts after the compression byte, or at 0 in the unpacked buffer,
                    // and is decoded as UTF-8.
                    vpn.SendTo(Name, Encoding.UTF8.GetString(buf, pos, data_len));
                    break;
                case VpnSubTypeExcludedRoutes:
                case VpnSubTypeRoutes:
                    Log.Debug(_debugName.CreateCallerLog($"ROUTES"));

                    // Both route subtypes are ignored unless entitlement-based routing is on for
                    // this site.
                    if (!EntitlementBasedRouting)
                    {
                        break;
                    }

                    // An empty body is treated as an uncompressed empty list, so it removes every
                    // dynamic route of that kind in UpdateDynamicRoutes.
                    byte compExcludedRoutes = data_len > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{compExcludedRoutes}'"));
                    byte[] bufExcludedRoutes = packet;
                    int posExcludedRoutes = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    int dataLengthExcludedRoutes = data_len > 0 ? data_len - CTRL_COMPRESSION_HDR_SIZE : 0;
                    if (compExcludedRoutes != Uncompressed)
                    {
                        if (compExcludedRoutes == ZlibCompression)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                            byte[] g = new byte[dataLengthExcludedRoutes * 64];
                            dataLengthExcludedRoutes = SslWrapper.shim_unpack(compExcludedRoutes, bufExcludedRoutes, posExcludedRoutes, dataLengthExcludedRoutes, g, g.Length);
                            if (dataLengthExcludedRoutes < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                break;
                            }
                            bufExcludedRoutes = g;
                            posExcludedRoutes = 0;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            break;
                        }
                    }

                    List<string> newUpdatedRoutes = new();
                    int excludedRouteEnd = dataLengthExcludedRoutes + posExcludedRoutes;
                    while (posExcludedRoutes < excludedRouteEnd)
                    {
                        if (posExcludedRoutes + 2 > excludedRouteEnd)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {posExcludedRoutes}/{excludedRouteEnd}"));
                            // A break inside this loop stops parsing only; the entries collected
                            // so far are still applied below.
                            break;
                        }
                        byte routeType = bufExcludedRoutes[posExcludedRoutes];
                        int mask = bufExcludedRoutes[posExcludedRoutes + 1];
                        posExcludedRoutes += 2;

                        string? newExcludedRoute = null;
                        // A prefix above 32 counts as an illegal family and ends parsing.
                        if (routeType == IpRouteInet4 && mask < 33)
                        {
                            if (posExcludedRoutes + 4 > excludedRouteEnd)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {posExcludedRoutes}/{excludedRouteEnd}"));
                                break;
                            }
                            byte[] addr = new byte[4];
                            Array.Copy(bufExcludedRoutes, posExcludedRoutes, addr, 0, 4);
                            // Stop routes via lo that is local to device.
                            // If we start supporting local gateway, we must change this.
                            if (Ip4 != null && mask > 0 && IsIpv4Routable(addr))
                            {
                                IPAddress ipaddr = new IPAddress(addr);
                                newExcludedRoute = ipaddr?.ToString() + "/" + mask.ToString();
                            }
                            posExcludedRoutes += 4;
                        }
                        else if (routeType == IpRouteInet6 && mask < 129)
                        {
                            if (posExcludedRoutes + 16 > excludedRouteEnd)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {posExcludedRoutes}/{excludedRouteEnd}"));
                                break;
                            }
                            byte[] addr = new byte[16];
                            Array.Copy(bufExcludedRoutes, posExcludedRoutes, addr, 0, 16);
                            // Stop routes via lo that is local to device.
                            // If we start supporting local gateway, we must change this.
                            if (Ip6 != null && mask > 0 && IsIpv6Routable(addr))
                            {
                                IPAddress ipaddr = new IPAddress(addr);
                                newExcludedRoute = ipaddr?.ToString() + "/" + mask.ToString();
                            }
                            posExcludedRoutes += 16;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                            break;
                        }
                        // Duplicates within one message are kept once; strings are compared
                        // exactly, so the IPAddress.ToString form decides equality.
                        if (newExcludedRoute != null && !newUpdatedRoutes.Exists(x => x.Equals(newExcludedRoute)))
                        {
                            newUpdatedRoutes.Add(newExcludedRoute);
                            Log.Debug("Got dynamic route: " + newExcludedRoute);
                        }
                    }
                    // Index 1 is the subtype byte, and it decides whether the included or the
                    // excluded list is replaced.
                    UpdateDynamicRoutes(newUpdatedRoutes, packet[CTRL_MSG_HDR_SIZE - 3] == VpnSubTypeExcludedRoutes);
                    break;
                case VpnSubTypeFragment:
                    // Six header bytes plus at least six data bytes are needed; anything shorter
                    // also abandons a reassembly in progress.
                    if (data_len <= 11)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                        _fragmentPacketPos = 0;
                        _fragmentPacket = null;
                        break;
                    }
                    {
                        uint length_to_follow = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                        uint this_len = (uint)(data_len - CTRL_FRAGMENT_HDR_SIZE);
                        // The total still expected, counting this fragment. For a 100000-byte
                        // message, the first fragment carries 65529 with 34471 to follow (100000);
                        // the second carries 34471 with 0 to follow (34471 = 100000 - 65529).
                        ulong announced_len = (ulong)length_to_follow + this_len;

                        if (_fragmentPacketPos == 0)
                        {
                            // The reassembled length plus headers must fit in an int for the
                            // buffer and the recursive call.
                            if (announced_len > int.MaxValue - CTRL_MSG_HDR_SIZE - 1)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Fragmented message too long"));
                                _fragmentPacket = null;
                                break;
                            }
                            _fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                            _fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1];
                            _fragmentTotalLength = (uint)announced_len;
                            // The buffer grows as fragments arrive, up to the announced total.
                            _fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + this_len];

                        }
                        else if (packet[CTRL_MSG_HDR_SIZE] != _fragmentSubtype || packet[CTRL_MSG_HDR_SIZE + 1] != _fragmentCompression || _fragmentTotalLength - _fragmentPacketPos != announced_len)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                            _fragmentPacketPos = 0;
                            _fragmentPacket = null;
                            break;
                        }
                        byte[]? fp = _fragmentPacket;
                        if (fp == null)
                        {
                            Log.Info("Fragment packet buffer is unexpectedly null; resetting fragment state.");
                            _fragmentPacketPos = 0;
                            break;
                        }
                        long needed_len = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)_fragmentPacketPos + this_len;
                        if (fp.Length < needed_len)
                        {
                            long full_len = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)_fragmentTotalLength;
                            // Grows to at least what this fragment needs, doubling but never past
                            // the full size. In the 100000-byte example, the 65534-byte buffer
                            // doubles to 131068, capped to 100005.
                            long grown_len = Math.Max(needed_len, Math.Min((long)fp.Length * 2, full_len));
                            Array.Resize(ref fp, (int)grown_len);
                            _fragmentPacket = fp;
                        }
                        Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fp, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + _fragmentPacketPos, this_len);
                        _fragmentPacketPos += this_len;
                        if (_fragmentPacketPos == _fragmentTotalLength)
                        {
                            // Builds a control header around the reassembled data. The length
                            // field stays 0 because the call below passes checkHeader false and
                            // the length is taken from len.
                            fp[0] = VpnTypeCtrl;
                            fp[1] = _fragmentSubtype;
                            fp[2] = 0; fp[3] = 0;
                            fp[4] = _fragmentCompression;
                            // The reassembled packet is handled like a normal one, with data
                            // length 1 + total, so its compression byte is read at index 4.
                            HandleControlPacket(fp, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + _fragmentTotalLength));
                            _fragmentPacketPos = 0;
                            _fragmentPacket = null;
                            break;
                        }
                        break;
                    }
                case VpnSubTypeAppHealth:
                    // App health matters only when there is another gateway to switch to.
                    if (Gateways?.Count > 1)
                    {
                        // Nine data bytes are expected: one byte, then total apps at index 5 and
                        // unhealthy apps at index 9, both big-endian.
                        if (data_len == 9)
                        {
                            if (_currentVpnGateway != null)
                            {
                                _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                                _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                                _currentVpnGateway.AppsHealthTime = DateTime.Now;
                                Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                            }
                            if (!CheckAppHealth())
                            {
                                // Asks the device to reconnect this site when another gateway
                                // reports fewer unhealthy apps.
                                vpn.ReconnectSite(this);

                            }
                        }
                        else
                        {
                            Log.Warn(_debugName.CreateCallerLog($"Bad apphealth message"));


                        }
                    }
                    break;

            }
        }

        /// <summary>
        /// Returns false when some gateway that was not marked dead in the last 120 seconds reports
        /// fewer unhealthy apps than the current gateway. Reports older than 600 seconds are
        /// cleared first, so stale figures count as zero.
        /// </summary>
        public bool CheckAppHealth()
        {
            DateTime now = DateTime.Now;
            foreach (VpnGateway gw in Gateways ?? new List<VpnGateway>())
            {
                if (gw != null && gw.AppsHealthTime > DateTime.MinValue && now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                {
                    Log.Info(_debugName.CreateCallerLog("Reset AppHealth for gateway with id '" + gw.Id + "'"));
                    gw.AppsTotal = 0;
                    gw.AppsUnhealthy = 0;
                    gw.AppsHealthTime = DateTime.MinValue;
                }
            }

            foreach (VpnGateway gw in Gateways ?? new List<VpnGateway>())
            {
                if (gw != null)
                {
                    // With no current gateway, the comparison is against null and is false, so the
                    // result is true.
                    if (now.Subtract(gw.DeadAt).TotalSeconds > 120 && gw.AppsUnhealthy < _currentVpnGateway?.AppsUnhealthy)
                    {
                        Log.Warn(_debugName.CreateCallerLog($"Unhealthy gateway detected"));
                        return false;
                    }
                }
            }
            return true;

        }

        /// <summary>
        /// Reads 4 bytes big-endian starting at pos: 00 00 01 02 gives 258.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return (uint)x[pos] << 24 | (uint)x[pos + 1] << 16 | (uint)x[pos + 2] << 8 | x[pos + 3];
        }

        /// <summary>
        /// Diffs the new list against the current dynamic list of the same kind. Routes no longer
        /// present are removed from the device. New routes are added unless the configured Routes
        /// already hold them. The new list then replaces the old one.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            List<string> dynamicRoutes = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;
            foreach (string route in dynamicRoutes)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                    if (excluded)
                        vpn.RemoveSiteExcludedRoute(ProxySiteId, route);
                    else
                        vpn.RemoveSiteRoute(ProxySiteId, route);
                }
            }
            foreach (string route in routes)
            {
                // A route is added only when Routes is set, and configured routes are never added
                // again as dynamic ones.
                if (!dynamicRoutes.Exists(x => x.Equals(route)) && Routes != null && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
                    if (excluded)
                        vpn.AddSiteExcludedRoute(ProxySiteId, route);
                    else
                        vpn.AddSiteRoute(ProxySiteId, route);
                }
            }
            if (excluded)
                _dynamicExcludedRoutes = routes;
            else
                _dynamicRoutes = routes;
        }

        /// <summary>
        /// Frames text as a JSON-RPC control packet and writes it to the tunnel; it returns true
        /// only when every write reports the full byte count.
        /// </summary>
        public bool SendTo(string msg)
        {
            byte[] packet = Encoding.UTF8.GetBytes(msg);
            int len = packet.Length;
            byte[] buf = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + len];
            buf[0] = VpnTypeCtrl;
            buf[1] = VpnSubTypeJsonRpc;
            buf[CTRL_MSG_HDR_SIZE] = Uncompressed;
            Buffer.BlockCopy(packet, 0, buf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);

            if (len > 100)
            {
                // Compresses into the same buffer after the headers with room for only the
                // original length, so the compressed form is used only when the pack returns a
                // positive size within that room.
                int complen = SslWrapper.shim_pack(ZlibCompression, packet, len, buf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);
                if (complen > 0)
                {
                    len = complen;
                    buf[CTRL_MSG_HDR_SIZE] = ZlibCompression;
                }
            }

            // From here len counts the compression byte, matching the data length the receiver
            // expects.
            len += CTRL_COMPRESSION_HDR_SIZE;

            // Over DTLS, a packet that does not fit one 16384-byte TLS record is refused outright,
            // before any fragmenting.
            if (len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && (_currentVpnGateway?.Protocol == "dtls"))
            {
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}"));
                return false;
            }

            bool rv;
            // More than 65535 data bytes cannot fit the 2-byte length field, so the data after the
            // compression byte is split into fragments.
            if (len > 65535)
            {
                rv = true;
                int bytesSent = 0;
                len -= CTRL_COMPRESSION_HDR_SIZE;
                byte[] fragmentbuf = new byte[MAX_PACKET_SIZE];
                while (bytesSent < len)
                {
                    fragmentbuf[0] = VpnTypeCtrl;
                    fragmentbuf[1] = VpnSubTypeFragment;
                    int this_len = len - bytesSent;
                    if (this_len > MAX_FRAGMENT_DATA_LEN)
                    {
                        this_len = MAX_FRAGMENT_DATA_LEN;
                    }
                    // The length field covers the 6-byte fragment header plus this fragment's
                    // data, at most 65535.
                    fragmentbuf[2] = (byte)((this_len + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragmentbuf[3] = (byte)((this_len + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    fragmentbuf[4] = VpnSubTypeJsonRpc;
                    fragmentbuf[5] = ZlibCompression;
                    // Bytes still to follow after this fragment, in the same format that
                    // HandleControlPacket reads back with GetUInt32.
                    int left_to_send = len - bytesSent - this_len;
                    fragmentbuf[6] = (byte)((left_to_send >> 24) & 0xFF);
                    fragmentbuf[7] = (byte)((left_to_send >> 16) & 0xFF);
                    fragmentbuf[8] = (byte)((left_to_send >> 8) & 0xFF);
                    fragmentbuf[9] = (byte)(left_to_send & 0xFF);
                    Array.Copy(buf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + bytesSent, fragmentbuf, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, this_len);
                    if (SslWrapper.shim_write(_tunnel, fragmentbuf, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + this_len, 0) != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + this_len)
                    {
                        // The first short write stops the loop, and the remaining fragments are
                        // not sent.
                        rv = false;
                        break;
                    }
                    bytesSent += this_len;
                }
            }
            else
            {
                // Big-endian data length, counting the compression byte: for 150 bytes, byte 2 is
                // 0 and byte 3 is 150.
                buf[2] = (byte)(len / 256);
                buf[3] = (byte)(len % 256);
                rv = (SslWrapper.shim_write(_tunnel, buf, CTRL_MSG_HDR_SIZE + len, 0) == CTRL_MSG_HDR_SIZE + len);
            }
            return rv;
        }
    }
}
