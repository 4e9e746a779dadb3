/*
 * Manages one VPN site: it picks one of the site's gateways, connects a tunnel to it through the
 * SslWrapper shim and pumps packets until the tunnel ends, then retries on a background thread.
 * RunConnection starts that thread, which loops ConnectAsync (gateway choice, DNS lookup,
 * shim_connect) and RunTunnel (a read loop). RunTunnel sends data packets to the IVpnDevice and
 * control packets to HandleControlPacket. The shared _tunnel handle tells every party which tunnel
 * is current: CloseTunnel zeroes it, and readers that see it change stop. Outgoing traffic goes
 * through WritePacket for data and SendTo for JSON-RPC text, which compresses and, when needed,
 * fragments the message. Gateway health reports arriving on the tunnel feed both PickGateway and
 * CheckAppHealth, which can force a reconnect to a healthier gateway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using Shared.Utility.Version;
using static Shared.Ssl.SslWrapper;

namespace Shared.Vpn
{
    public class VpnSite
    {
        /// <summary>
        /// Control messages start with a 4-byte header: byte 0 is VpnTypeCtrl, byte 1 the subtype,
        /// and bytes 2 and 3 a big-endian data length; most subtypes then carry a 1-byte
        /// compression marker.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// The fragment header follows the control header: original subtype, original compression,
        /// then a 4-byte big-endian count of message bytes still to come after this fragment.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// 65529 is 65535 minus the 6-byte fragment header, so a fragment's length field (data plus
        /// fragment header) always fits the 16-bit header field.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529;
        /// <summary>
        /// Room for the 4-byte control header plus the largest 16-bit data length, so one read
        /// buffer can hold any control message.
        /// </summary>
        private const int MAX_PACKET_SIZE = 65539;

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
        private const byte VpnSubTypeRoutesExclude = 10;

        private const byte Uncompressed = 0;
        private const byte ZlibCompression = 2;

        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;

        /// <summary>
        /// Handle of the current tunnel from shim_connect; 0 means no tunnel. RunTunnel and the
        /// write wrapper compare their own handle against it to learn that the tunnel was closed or
        /// replaced.
        /// </summary>
        private volatile uint _tunnel;
        private Thread _connectionThread;
        private VpnGateway _currentGateway;
        private string _currentHost;
        private string _currentIp;
        private string _natMode;
        private bool _tunnelRulesReady;
        private volatile bool _keepConnecting;
        /// <summary>
        /// Incremented by each RunConnection call; a connection thread keeps looping only while its
        /// captured generation is still the latest.
        /// </summary>
        private volatile int _connectionGeneration;
        private IVpnDevice _vpn;
        /// <summary>
        /// Reassembly state for fragmented control messages, valid only while _fragmentPacketPos is
        /// nonzero; every error path resets it so the next fragment starts a new message.
        /// </summary>
        private byte[] _fragmentPacket;
        private uint _fragmentPacketPos;
        /// <summary>
        /// Payload byte count of the whole message being reassembled, taken from the first
        /// fragment.
        /// </summary>
        private uint _fragmentTotalLength;
        private byte _fragmentSubtype;
        private byte _fragmentCompression;

        [JsonConstructor]
        public VpnSite(string name, string ip4, string ip6, List<string> routes,
            List<VpnGateway> gateways, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode,
            bool entitlementBasedRouting, string connectionBrokers = null)
        {
            // DynamicRoutes is not a constructor parameter, so a site read from JSON starts with
            // an empty list and only ROUTES control messages fill it.
            DynamicRoutes = new List<string>();
            Name = name;
            Ip4 = ip4;
            Ip6 = ip6;
            Routes = routes;
            Gateways = gateways;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
            EntitlementBasedRouting = entitlementBasedRouting;
            ConnectionBrokers = connectionBrokers;
        }

        [JsonPropertyName("DynamicRoutes")]
        public List<string> DynamicRoutes { get; private set; }

        [JsonPropertyName("Name")]
        public string Name { get; }

        [JsonPropertyName("Ip4")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip4 { get; }

        [JsonPropertyName("Ip6")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get; }

        [JsonPropertyName("Routes")]
        public List<string> Routes { get; }

        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; }

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; }

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; }

        [JsonPropertyName("ConnectionBrokers")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string ConnectionBrokers { get; }

        public bool HasIp(bool ipv4)
        {
            // True when the site has an address configured for the requested family, IPv4 if ipv4
            // is true and IPv6 otherwise.
            return ipv4 && Ip4 != null || !ipv4 && Ip6 != null;
        }

        private async Task<string> LookUpAsync(string host)
        {
            // An empty string is the failure value that ConnectAsync checks, so a missing host
            // counts as a failed lookup.
            if (host == null)
            {
                return "";
            }
            // A literal IPv4 or IPv6 address needs no DNS query and is returned as given.
            if (IPAddress.TryParse(host, out IPAddress _))
            {
                return host;
            }
            try
            {
                // When a name resolves to several addresses, one is taken at random, so repeated
                // connects may reach different addresses of the same host.
                var hostInfo = await DNSLookup.ResolveAsync(host, 10).ConfigureAwait(false);
                var r = new Random();
                return hostInfo.AddressList[r.Next(0, hostInfo.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                LogI($"lookup of {host} failed: {e.Message}");
            }
            catch (AggregateException e)
            {
                // Handle marks the socket errors as dealt with; any other inner exception makes
                // Handle throw again, so only DNS socket failures fall through to the empty-string
                // result.
                e.Handle(ie =>
                {
                    if (ie is SocketException se)
                    {
                        LogI($"lookup of {host} failed: {se.Message}");
                        return true;
                    }
                    return false;
                });
            }
            catch (IOException e)
            {
                LogI($"lookup of {host} failed: {e.Message}");
            }

            return "";
        }

        private VpnGateway PickGateway()
        {
            if (Gateways == null)
            {
                return null;
            }

            // Lowest unhealthy-app count over the non-null gateways. Gateways without a health
            // report count 0, so any unreported gateway pulls the minimum to 0; with no non-null
            // gateway the result is null and the weighted pass below picks nothing.
            var minUnhealthy = Gateways.Min(gw => gw?.AppsUnhealthy);
            var totalWeight = 0;
            foreach (var gw in Gateways)
            {
                if (gw != null)
                {
                    // A gateway marked dead stays out of the weighted pick for 30 seconds;
                    // DateTime.MinValue, the reset value, always passes this test.
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30)
                    {
                        if (gw.AppsUnhealthy <= minUnhealthy)
                        {
                            totalWeight += gw.Weight;
                        }
                    }
                }
            }

            if (totalWeight > 0)
            {
                var r = new Random();
                // The draw is weighted by the Weight field. For weights 1 and 3, draw is in 0..3,
                // and a value of 1..3 picks the second gateway. The second loop must apply exactly
                // the same filter as the first so that the running sum can reach totalWeight.
                var draw = r.Next(0, totalWeight);
                totalWeight = 0;
                foreach (var gw in Gateways)
                {
                    if (gw != null)
                    {
                        if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30)
                        {
                            if (gw.AppsUnhealthy <= minUnhealthy)
                            {
                                totalWeight += gw.Weight;
                                if (totalWeight > draw)
                                {
                                    return gw;
                                }
                            }
                        }
                    }
                }
            }

            // When no gateway qualified for the weighted pick (all recently dead, or all weights
            // 0), the first gateway never marked dead, or reset since, is taken, in list order.
            foreach (var gw in Gateways)
            {
                if (gw != null)
                {
                    if (gw.DeadAt == DateTime.MinValue)
                    {
                        return gw;
                    }
                }
            }

            // All gateways seem to be dead, pick least recently dead
            return minUnhealthy == 0 ? Gateways.Aggregate((VpnGateway)null, (best, next) => best != null && !(best.DeadAt > next?.DeadAt) ? best : next) :
                // All gateways seem to be unhealthy, pick least unhealthy
                Gateways.Aggregate((VpnGateway)null, (best, next) => best != null && !(best.AppsUnhealthy > next?.AppsUnhealthy) ? best : next);
        }

        /// <summary>
        /// Returns true once shim_connect gives a nonzero tunnel handle. Any failure marks the
        /// picked gateway dead at the current time, so PickGateway avoids it for the next 30
        /// seconds, and reports the site Down.
        /// </summary>
        private async Task<bool> ConnectAsync(string p12, string ca, IVpnDevice vpn)
        {
            _vpn = vpn;
            _currentGateway = PickGateway();
            if (_currentGateway == null)
            {
                return false;
            }

            _currentGateway.AppsTotal = 0;
            _currentGateway.AppsUnhealthy = 0;
            _currentGateway.AppsHealthTime = DateTime.MinValue;
            _currentGateway.DeadAt = DateTime.MinValue;
            // Brackets are stripped so that a bracketed IPv6 literal such as "[FE80::1]" becomes
            // "fe80::1", which LookUpAsync then returns as an address without a DNS query.
            _currentGateway.Hostname = _currentGateway.Hostname?.Replace("[", "").Replace("]", "").ToLower();
            _currentIp = await LookUpAsync(_currentGateway.Hostname).ConfigureAwait(false);

            if (_currentIp == "")
            {
                _currentGateway.DeadAt = DateTime.Now;
                _natMode = null;
                _vpn?.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.GenericError, null);
                return false;
            }

            // _currentHost holds the DNS name only when the gateway was given by name; for a
            // literal address it is empty, so name and address are never both just the IP.
            _currentHost = _currentIp != _currentGateway.Hostname ? _currentGateway.Hostname : "";
            LogI($"Connecting to {_currentHost}:{_currentGateway.Port} ({_currentIp}) " +
                       $"with {_currentGateway.Protocol?.ToUpper()}.");

            _natMode = null;
            // The protocol string picks DTLS or QUIC by exact lowercase match; SPA settings, the
            // running application version and the broker list are passed through as given.
            _tunnel = shim_connect(Name, _currentHost, _currentIp, _currentGateway.Port, 30, true,
                _currentGateway.Protocol?.Equals("dtls") == true,
                _currentGateway.Protocol?.Equals("quic") == true,
                p12, ca, SpaConfigWithMode?.Mode?.ToLower(), SpaConfigWithMode?.Name, SpaConfigWithMode?.Key,
                null, ApplicationVersion.Current().Version, ConnectionBrokers, out VpnDriverError reasonDriver);
            if (_tunnel == 0)
            {
                _currentGateway.DeadAt = DateTime.Now;
                _natMode = null;
                _vpn?.SetSiteStatus(Name, _currentGateway.Id, null, null, VpnSiteStatus.Down, reasonDriver.VpnErrorCode, null);
                LogI($"Connection to {_currentHost} failed: {reasonDriver.ToLogString()}.");
                return false;
            }
            // The site is reported Connected here; it becomes Up only when the gateway later sends
            // a READY control message.
            _natMode = shim_get_nat_mode(_tunnel);
            _vpn?.SetSiteStatus(Name, _currentGateway.Id, _currentHost, _currentIp, VpnSiteStatus.Connected, VpnErrorCode.None, _natMode); 
            return true;
        }

        /// <summary>
        /// A second call first stops the running connection: Logout clears _keepConnecting and
        /// CloseTunnel zeroes _tunnel, so the old RunTunnel sees its tunnel replaced and its thread
        /// leaves its loop.
        /// </summary>
        public void RunConnection(string p12, string ca, IVpnDevice vpn)
        {
            if (_connectionThread != null)
            {
                Logout();
                CloseTunnel();
            }
            // The new thread sets _keepConnecting back to true, which the old thread could
            // observe; the generation number is what keeps the old thread from reconnecting.
            var generation = ++_connectionGeneration;
            // The async loop runs to completion on this dedicated thread by blocking on its
            // result, so the waits inside it never hold up the caller.
            _connectionThread = new Thread(() => RunConnectionThreadAsync(p12, ca, vpn, generation).ConfigureAwait(false).GetAwaiter().GetResult());
            _connectionThread.Start();
        }

        /// <summary>
        /// Runs until Logout, until a newer RunConnection call, or until RunTunnel returns false
        /// because its tunnel was replaced.
        /// </summary>
        private async Task RunConnectionThreadAsync(string p12, string ca, IVpnDevice vpn, int generation)
        {
            _keepConnecting = true;

            while (_keepConnecting && generation == _connectionGeneration)
            {
                LogD("Connect...");
                var start = DateTime.Now;
                // The loop stops when RunTunnel reports that its tunnel was replaced by
                // another connection, when a newer connection thread was started, or when Logout
                // clears _keepConnecting. A failed connect or a normal drop leads to a retry.
                if (await ConnectAsync(p12, ca, vpn).ConfigureAwait(false) && !RunTunnel())
                {
                    break;
                }
                if (!_keepConnecting)
                {
                    break;
                }

                // An attempt that lasted 30 seconds or more (a session that ran and then dropped)
                // is retried after 3 seconds; a quick failure waits 10 seconds, so a failing
                // gateway is tried about every 10 seconds.
                if (DateTime.Now.Subtract(start).TotalSeconds >= 30)
                {
                    Thread.Sleep(3000);
                }
                else
                {
                    Thread.Sleep(10000);
                }
            }
        }

        /// <summary>
        /// Only clears the flag; RunTunnel notices it within its 1-second read timeout and the
        /// connect loop stops after the current attempt.
        /// </summary>
        public void Logout()
        {
            LogI("Logout");
            _keepConnecting = false;
        }

        private void LogI(string msg)
        {
            Log.Info(LogExtensions.CreateCallerLog(Name, msg ?? ""));
        }

        private void LogD(string msg)
        {
            Log.Debug(LogExtensions.CreateCallerLog(Name, msg ?? ""));
        }

        private static bool IsIpV4Routable(byte[] addr)
        {
            return addr[0] != 0 &&
                   addr[0] != 127 &&
                   (addr[0] != 255 || addr[1] != 255 || addr[2] != 255 || addr[3] != 255) &&
                   (addr[0] & 0xF0) != 224 &&
                   (addr[0] != 169 || addr[1] != 254);
        }

        /// <summary>
        /// Rejects multicast ff00::/8, link-local fe80::/10, the two 2001 prefixes named below, the
        /// unspecified address :: and loopback ::1.
        /// </summary>
        private static bool IsIpv6Routable(byte[] addr)
        {
            if (addr[0] == 0xff ||
                (addr[0] == 0xfe && (addr[1] & 0xc0) == 0x80) ||
                (addr[0] == 0x20 && addr[1] == 0x01 && addr[2] == 0x00 && (addr[3] == 0x00 || (addr[3] & 0xf0) == 0x20))) //Teredo 2001::/32, ORCHIDv2 2001:20::/28
            {
                return false; //link-local
            }

            // The loop finds the first nonzero byte: index 16 means all bytes are zero (::), and
            // index 15 with last byte 1 means ::1.
            int i;
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0)
                    break; //unspecified
            }

            return i != 16 && (i != 15 || addr[15] != 1);
        }

        /// <summary>
        /// Returns false only when an AppHealth message shows another gateway is healthier, which
        /// makes RunTunnel end the tunnel so the connect loop reconnects; every other case,
        /// including malformed input, returns true and the tunnel stays up.
        /// </summary>
        private bool HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            // A packet shorter than the control header is ignored.
            if (len < CTRL_MSG_HDR_SIZE)
            {
                return true;
            }

            int dataLen;
            // With checkHeader the big-endian length in bytes 2 and 3 must match the received
            // length exactly; both callers here leave it false, so the length comes from the read
            // size instead.
            if (checkHeader)
            {
                dataLen = packet[2] * 256 + packet[3];
                if (CTRL_MSG_HDR_SIZE + dataLen != len)
                {
                    return true;
                }
            }
            else
            {
                dataLen = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1])
            {
                case VpnSubTypeReady:
                {
                    LogD("READY");
                    _vpn?.SetSiteStatus(Name, _currentGateway?.Id, _currentHost, _currentIp, VpnSiteStatus.Up, VpnErrorCode.None, _natMode);
                    break;
                }
                case VpnSubTypePing:
                {
                    LogD("PING");
                    // The ping is answered by changing only the subtype byte and echoing the same
                    // buffer and length back through the write wrapper, without waiting for
                    // _tunnelRulesReady.
                    packet[1] = VpnSubTypePong;
                    shim_write(_tunnel, packet, len, 0);
                    LogD("sent PONG back");
                    break;
                }
                case VpnSubTypePong:
                {
                    LogD("PONG");
                    break;
                }
                case VpnSubTypeRulesInPlace:
                {
                    LogD("RULES");
                    // This flag is what lets WritePacket pass outgoing data to the tunnel;
                    // CloseTunnel clears it again.
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }
                    break;
                }
                case VpnSubTypeJsonRpc:
                {
                    LogD("JSONRPC");
                    // At least a compression byte and one payload byte are required.
                    if (dataLen >= 2)
                    {
                        var compression = packet[CTRL_MSG_HDR_SIZE];
                        LogD("Compression: " + compression);
                        byte[] bytes = packet;
                        var position = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        dataLen -= CTRL_COMPRESSION_HDR_SIZE;
                        if (compression == Uncompressed)
                        {
                            // Uncompressed
                        }
                        else if (compression == ZlibCompression)
                        {
                            LogD("got compressed sendTo");
                            // The inflate buffer is 64 times the compressed size, e.g. 100
                            // compressed bytes get 6400 bytes of room; shim_unpack returns the
                            // inflated length, and a negative value is treated as failure.
                            var inflated = new byte[dataLen * 64];
                            dataLen = shim_unpack(compression, bytes, position, dataLen, inflated, inflated.Length);
                            if (dataLen < 0)
                            {
                                LogI("Failed to unpack sendTo");
                                break;
                            }
                            bytes = inflated;
                            position = 0;
                        }
                        else
                        {
                            LogI("Unsupported compression type");
                            break;
                        }

                        // The text handed to the device is the UTF-8 payload after the compression
                        // byte, or the inflated bytes when compressed.
                        var message = Encoding.UTF8.GetString(bytes, position, dataLen);
                        _vpn?.SendTo(Name, message);
                    }
                    else
                    {
                        LogI($"Bad JSONRPC message, dataLen={dataLen}");
                    }

                    break;
                }
                case VpnSubTypeRoutes:
                {
                    LogD("ROUTES");
                    // Route messages are parsed only for sites with entitlement-based routing; for
                    // other sites they are ignored.
                    if (EntitlementBasedRouting)
                    {
                        // An empty message counts as an uncompressed empty route list, which
                        // UpdateDynamicRoutes treats as removing every dynamic route.
                        var compression = dataLen > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;
                        LogD("Compression: " + compression);
                        byte[] bytes = packet;
                        var position = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        var dataLeft = dataLen > 0 ? dataLen - CTRL_COMPRESSION_HDR_SIZE : 0;
                        if (compression == Uncompressed)
                        {
                            // Uncompressed
                        }
                        else if (compression == ZlibCompression)
                        {
                            LogD("got compressed routes");
                            var inflated = new byte[dataLeft * 64];
                            dataLeft = shim_unpack(compression, bytes, position, dataLeft, inflated, inflated.Length);
                            if (dataLeft < 0)
                            {
                                LogI("Failed to unpack routes");
                                break;
                            }
                            bytes = inflated;
                            position = 0;
                        }
                        else
                        {
                            LogI("Unsupported compression type");
                            break;
                        }

                        var newRoutes = new List<string>();
                        var end = dataLeft + position;
                        while (position < end)
                        {
                            if (position + 2 > end)
                            {
                                LogI($"Short route data in ROUTES message, {position}/{end}");
                                break;
                            }

                            var addrFam = bytes[position];
                            var prefixLen = bytes[position+1];
                            position += 2;
                            string newRoute = null;
                            // A prefix longer than the family allows (over 32 for IPv4, over 128
                            // for IPv6) falls to the illegal-family branch and ends parsing.
                            if (addrFam == IpRouteInet4 && prefixLen < 33)
                            {
                                if (position + 4 > end)
                                {
                                    LogI($"Short IPv4 route data in ROUTES message, {position}/{end}");
                                    break;
                                }

                                var addrBytes = new byte[4];
                                Array.Copy(bytes, position, addrBytes, 0, 4);
                                // Entries are skipped but still stepped over when the site has no
                                // address of that family, when the prefix is 0 (a default route),
                                // or when the address is not routable.
                                if (Ip4 != null && prefixLen > 0 && IsIpV4Routable(addrBytes))
                                {
                                    var addr = new IPAddress(addrBytes);
                                    newRoute = addr + "/" + prefixLen;
                                }
                                position += 4;
                            }
                            else if (addrFam == IpRouteInet6 && prefixLen < 129)
                            {
                                if (position + 16 > end)
                                {
                                    LogI($"Short IPv6 route data in ROUTES message, {position}/{end}");
                                    break;
                                }

                                var addrBytes = new byte[16];
                                Array.Copy(bytes, position, addrBytes, 0, 16);
                                if (Ip6 != null && prefixLen > 0 && IsIpv6Routable(addrBytes))
                                {
                                    var addr = new IPAddress(addrBytes);
                                    newRoute = addr + "/" + prefixLen;
                                }
                                position += 16;
                            }
                            else
                            {
                                LogI("Got illegal address family");
                                break;
                            }
                            
                            // Duplicate routes within one message are kept once.
                            if (newRoute != null && !newRoutes.Exists(x => x.Equals(newRoute)))
                            {
                                newRoutes.Add(newRoute);
                                LogD("Got dynamic route: " + newRoute);
                            }
                        }

                        LogI($"Got {newRoutes.Count} dynamic routes");
                        // The device is restarted only when the route set actually changed.
                        if (UpdateDynamicRoutes(newRoutes))
                        {
                            _vpn?.Restart();
                        }
                    }

                    break;
                }
                case VpnSubTypeFragment:
                {
                    // With dataLen 11 or less any partial message is dropped as well.
                    if (dataLen <= 11)
                    {
                        LogI("Too short fragment");
                        _fragmentPacketPos = 0;
                        _fragmentPacket = null;
                        return true;
                    }

                    // Bytes 6 to 9 hold how many message bytes come after this fragment.
                    var fragmentTotalLength = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                    // Payload length is the fragment data after the 4-byte control header and the
                    // 6-byte fragment header. dataLen already excludes the control header, so only
                    // the fragment header is subtracted here. The dataLen <= 11 check above keeps
                    // this unsigned value from wrapping.
                    var len2 = (uint)dataLen - CTRL_FRAGMENT_HDR_SIZE;
                    // The first fragment fixes the expected total. Example: a 100000-byte message
                    // sent as 65529 and 34471 bytes; the first fragment says 34471 remain, so the
                    // total is 34471 + 65529 = 100000.
                    if (_fragmentPacketPos == 0)
                    {
                        var totalLength = (ulong)fragmentTotalLength + len2;
                        if (totalLength > (ulong)(Array.MaxLength - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                        {
                            LogI("Fragment total length out of range");
                            _fragmentPacketPos = 0;
                            _fragmentPacket = null;
                            return true;
                        }
                        _fragmentSubtype = packet[CTRL_MSG_HDR_SIZE]; // Original subtype
                        _fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1]; // Original compression
                        _fragmentTotalLength = (uint)totalLength;
                        _fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)len2];
                    }
                    else if (packet[CTRL_MSG_HDR_SIZE] != _fragmentSubtype || packet[CTRL_MSG_HDR_SIZE + 1] != _fragmentCompression || _fragmentTotalLength - _fragmentPacketPos != fragmentTotalLength + len2)
                    {
                        // A later fragment must repeat the same subtype and compression, and its
                        // remaining count must match: for the second fragment above, 100000 -
                        // 65529 = 34471 equals 0 remaining plus its 34471 bytes.
                        LogI("Out of order fragment");
                        _fragmentPacketPos = 0;
                        _fragmentPacket = null;
                        return true;
                    }

                    if (_fragmentPacket == null)
                    {
                        LogI("Fragment packet buffer is unexpectedly null; resetting fragment state.");
                        _fragmentPacketPos = 0;
                        return true;
                    }

                    // Guards the copy below against running past the announced total.
                    if ((ulong)_fragmentPacketPos + len2 > _fragmentTotalLength)
                    {
                        LogI("Fragment exceeds total length");
                        _fragmentPacketPos = 0;
                        _fragmentPacket = null;
                        return true;
                    }

                    // The buffer starts sized for the first fragment and grows by doubling, capped
                    // at the full size. Example: with total 100000 the full size is 100005; after
                    // the first fragment it is 65534, and the second needs 100005, so max(100005,
                    // 131068) capped at 100005 gives 100005.
                    var needed = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)_fragmentPacketPos + len2;
                    if (_fragmentPacket.Length < needed)
                    {
                        var full = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)_fragmentTotalLength;
                        var newSize = Math.Min(Math.Max(needed, (long)_fragmentPacket.Length * 2), full);
                        Array.Resize(ref _fragmentPacket, (int)newSize);
                    }

                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE,
                        _fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + _fragmentPacketPos,
                        len2);
                    _fragmentPacketPos += len2;
                    // When the last byte has arrived, the buffer gets a control header and the
                    // original compression byte at index 4, and goes back through this method as
                    // an ordinary message of that subtype; the zero length bytes are not checked
                    // because checkHeader stays false.
                    if (_fragmentPacketPos == _fragmentTotalLength)
                    {
                        // Overwrite first 4 bytes with original header when forwarding fragment
                        _fragmentPacket[0] = VpnTypeCtrl;
                        _fragmentPacket[1] = _fragmentSubtype; // Original subtype
                        _fragmentPacket[2] = _fragmentPacket[3] = Uncompressed;
                        _fragmentPacket[CTRL_MSG_HDR_SIZE] = _fragmentCompression; // Original compression
                        HandleControlPacket(_fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)_fragmentTotalLength);
                        _fragmentPacketPos = 0;
                        _fragmentPacket = null;
                    }
                    break;
                }
                case VpnSubTypeAppHealth:
                {
                    // Health reports only matter when there is another gateway to switch to.
                    if (Gateways?.Count > 1)
                    {
                        // The 9 data bytes are byte 4, which is not read, then a big-endian app
                        // total at offset 5 and an unhealthy count at offset 9.
                        if (dataLen == 9)
                        {
                            if (_currentGateway != null)
                            {
                                _currentGateway.AppsTotal = GetUInt32(packet, 5);
                                _currentGateway.AppsUnhealthy = GetUInt32(packet, 9);
                                _currentGateway.AppsHealthTime = DateTime.Now;
                                LogI($"'{_currentGateway.Id}' Got AppHealth {_currentGateway.AppsUnhealthy}/{_currentGateway.AppsTotal}");
                            }
                            if (!CheckAppHealth())
                            {
                                return false;
                            }
                        }
                        else
                        {
                            LogI("Bad AppHealth message");
                        }
                    }

                    break;
                }
                case VpnSubTypeRoutesExclude:
                {
                    // Kept to not run into unknown control message type errors when older
                    // clients connect
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false when some gateway not marked dead within the last 120 seconds reports
        /// fewer unhealthy apps than the current gateway; RunTunnel then ends the tunnel and the
        /// connect loop picks again. It runs on every health message and every 1-second read
        /// timeout.
        /// </summary>
        private bool CheckAppHealth()
        {
            var now = DateTime.Now;
            // A report older than 600 seconds is cleared to zero, so a stale bad count cannot keep
            // steering gateway choice.
            foreach (var gw in Gateways ?? new List<VpnGateway>())
            {
                if (gw != null && gw.AppsHealthTime > DateTime.MinValue)
                {
                    if (now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                    {
                        LogD("'" + gw.Id + "' Reset AppHealth");
                        gw.AppsTotal = gw.AppsUnhealthy = 0;
                        gw.AppsHealthTime = DateTime.MinValue;
                    }
                }
            }

            foreach (var gw in Gateways ?? new List<VpnGateway>())
            {
                // Don't reconnect if a more unhealthy gateway were to be selected at next reconnect
                if (gw != null && now.Subtract(gw.DeadAt).TotalSeconds > 120)
                {
                    // The current gateway never beats itself, and with no current gateway the
                    // lifted comparison is false, so no reconnect is asked for. Example: current
                    // at 3 unhealthy and another at 1 gives false.
                    if (gw.AppsUnhealthy < _currentGateway?.AppsUnhealthy)
                    {
                        LogI("Unhealthy gateway detected");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads four bytes at pos as a big-endian unsigned value.
        /// </summary>
        private static uint GetUInt32(byte[] x, int pos)
        {
            return (uint)x[0 + pos] << 24 | (uint)x[1 + pos] << 16 | (uint)x[2 + pos] << 8 | x[3 + pos];
        }

        /// <summary>
        /// Returns true, and only then replaces DynamicRoutes with the new list, when a previous
        /// dynamic route is missing or a new route is in neither the old dynamic list nor the
        /// static Routes. Example: old [a], new [a, b] with b among the static routes returns false
        /// and keeps [a].
        /// </summary>
        private bool UpdateDynamicRoutes(List<string> routes)
        {
            foreach (var route in DynamicRoutes)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    LogI("Route '" + route + "' was removed, might need restart");
                    DynamicRoutes = routes;
                    return true;
                }
            }

            foreach (var route in routes)
            {
                if (!DynamicRoutes.Exists(x => x.Equals(route)) && Routes != null && !Routes.Exists(x => x.Equals(route)))
                {
                    LogI("Route '" + route + "' was added, might need restart");
                    DynamicRoutes = routes;
                    return true;
                }
            }
            return false;
        }

        // Expected to be called on its own thread
        private bool RunTunnel()
        {
            // One buffer of MAX_PACKET_SIZE is reused for every read, so a packet must be handled
            // before the next read overwrites it.
            var packet = new byte[MAX_PACKET_SIZE];

            LogD("RunTunnel");

            var activeTunnel = _tunnel;
            while (activeTunnel == _tunnel)
            {
                if (!_keepConnecting)
                {
                    break;
                }

                // The 1-second timeout bounds how long Logout, a tunnel change or a health change
                // can go unnoticed.
                var ret = shim_read_packet(activeTunnel, packet, packet.Length, 1 /* seconds */);

                if (activeTunnel != _tunnel)
                {
                    // Active tunnel was replaced by another task
                    break;
                }

                // -2 is the shim's timeout result; idle seconds are used to recheck gateway
                // health.
                if (ret == -2)
                {
                    // Timeout
                    if (!CheckAppHealth())
                    {
                        break;
                    }
                }
                else if (ret < 0)
                {
                    shim_get_last_error(activeTunnel, out var driverError);
                    LogI($"Read failed: {driverError.ToLogString()}");
                    break;
                }
                else if (packet[0] == VpnTypeCtrl)
                {
                    if (!HandleControlPacket(packet, ret))
                    {
                        break;
                    }
                }
                else
                {
                    // Data
                    if (_vpn != null && !_vpn.WritePacket(packet, ret))
                    {
                        LogD("WritePacket failed");
                        break;
                    }
                }
            }

            LogD("RunTunnel done"); 

            // If this is still the current tunnel, it is closed here and true tells the connect
            // loop to retry; a replaced tunnel is only disconnected, leaving the new tunnel's
            // state alone, and false stops the loop.
            if (activeTunnel == _tunnel)
            {
                // Socket was not replaced with another task
                CloseTunnel();
                return true;
            }
            else
            {
                shim_disconnect(activeTunnel);
            }

            return false;
        }

        /// <summary>
        /// Also used by RunConnection and by the write wrapper; sendStatus false skips the Down
        /// report.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            LogD("CloseTunnel");

            // The handle is zeroed before disconnecting so a concurrent RunTunnel or write sees
            // the change and stops using it.
            var tunnel = _tunnel;
            _tunnel = 0;

            // Clearing the thread reference means the next RunConnection starts a thread without
            // first calling Logout.
            _connectionThread = null;
            if (sendStatus)
            {
                _natMode = null;
                _vpn?.SetSiteStatus(Name, null, null, null,
                    VpnSiteStatus.Down,
                    VpnErrorCode.None, null);
            }

            // Until the next RULES message, WritePacket drops outgoing data.
            _tunnelRulesReady = false;

            shim_disconnect(tunnel);

            _natMode = null;
            LogI("Disconnected");
        }

        // Expected to be called on message thread
        public void WritePacket(byte[] pkt, int len)
        {
            // Packets given before the gateway sent RULES are dropped silently; write errors are
            // handled by the wrapper, which closes the tunnel.
            if (_tunnelRulesReady)
            {
                shim_write(_tunnel, pkt, len, 0);
            }
        }

        /// <summary>
        /// The list and config members are compared with object.Equals; List does not override it,
        /// so two lists match only when they are the same instance. ExcludedRoutes, DynamicRoutes
        /// and ConnectionBrokers do not take part.
        /// </summary>
        private bool Equals(VpnSite other)
        {
            return string.Equals(Name, other.Name)
                   && string.Equals(Ip4, other.Ip4)
                   && string.Equals(Ip6, other.Ip6)
                   && Equals(Routes, other.Routes)
                   && Equals(Gateways, other.Gateways)
                   && Equals(SpaConfigWithMode, other.SpaConfigWithMode)
                   && EntitlementBasedRouting == other.EntitlementBasedRouting;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((VpnSite)obj);
        }

        /// <summary>
        /// Mixes the same members that Equals compares with a multiply-and-xor chain, so equal
        /// sites hash equally; the lists again contribute their reference hash.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((Name != null ? Name.GetHashCode() : 0) * 397 ^ (Ip4 != null ? Ip4.GetHashCode() : 0)) * 397 ^ (Ip6 != null ? Ip6.GetHashCode() : 0)) * 397 ^
                      (Routes != null ? Routes.GetHashCode() : 0)) * 397 ^
                      (Gateways != null ? Gateways.GetHashCode() : 0)) * 397 ^
                      (SpaConfigWithMode != null ? SpaConfigWithMode.GetHashCode() : 0)) * 397 ^
                      EntitlementBasedRouting.GetHashCode();
        }

        /// <summary>
        /// Sends text as a JSON-RPC control message and returns true only when every byte was
        /// written. Example: a 50-byte message stays uncompressed, totSize becomes 51 with the
        /// compression byte, bytes 2 and 3 become 0 and 51, and 55 bytes are written.
        /// </summary>
        public bool SendTo(string msg)
        {
            var bytes = Encoding.UTF8.GetBytes(msg);
            var totSize = bytes.Length;
            var tmp = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + totSize];
            tmp[0] = VpnTypeCtrl;
            tmp[1] = VpnSubTypeJsonRpc;
            tmp[CTRL_MSG_HDR_SIZE] = Uncompressed;
            Buffer.BlockCopy(bytes, 0, tmp, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, totSize);
            // shim_pack writes the compressed bytes over the plain copy after the header, limited
            // to the original size; its result is used only when positive, otherwise the plain
            // copy and Uncompressed marker remain.
            if (totSize > 100) /* let's arbitrarily say 100 bytes is enough to be worth compressing */
            {
                var o = shim_pack(ZlibCompression, bytes, totSize, tmp, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, totSize );
                if (o > 0)
                {
                    totSize = o;
                    tmp[CTRL_MSG_HDR_SIZE] = ZlibCompression;
                }
            }
            totSize += CTRL_COMPRESSION_HDR_SIZE;
            // A message larger than one 16384-byte TLS record is refused only for DTLS gateways.
            if (totSize + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE)
            {
                VpnGateway gw = _currentGateway;
                if (gw != null && gw.Protocol == "dtls")
                {
                    LogI($"Packet size too large for DTLS: {totSize + CTRL_MSG_HDR_SIZE}");
                    return false;
                }
            }

            // Past 65535 bytes the 16-bit length field cannot hold the size, so the payload is
            // split into fragments that HandleControlPacket on the other side reassembles.
            if (totSize > 65535)
            {
                bool success = true;
                var position = 0;
                // Fragments carry the payload without the compression byte; the compression is
                // sent in fragment header byte 5 instead.
                totSize -= CTRL_COMPRESSION_HDR_SIZE;
                var fragment = new byte[MAX_PACKET_SIZE];
                while (position < totSize)
                {
                    // Header for all fragments
                    fragment[0] = VpnTypeCtrl;
                    fragment[1] = VpnSubTypeFragment;

                    // Length of fragment data
                    var len = totSize - position;
                    // Example: 100000 bytes go out as 65529 and 34471; the first fragment's length
                    // field is 65529 + 6 = 65535 (0xFF 0xFF) and it announces 34471 bytes still to
                    // come.
                    if (len > MAX_FRAGMENT_DATA_LEN)
                    {
                        len = MAX_FRAGMENT_DATA_LEN;
                    }
                    fragment[2] = (byte)((len + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragment[3] = (byte)((len + CTRL_FRAGMENT_HDR_SIZE) % 256);

                    // Subtype and compression of original packet
                    fragment[4] = VpnSubTypeJsonRpc;
                    fragment[5] = ZlibCompression;

                    // Position in outgoing data
                    var msgLeft = totSize - position - len;
                    fragment[6] = (byte)((msgLeft >> 24) & 0xFF);
                    fragment[7] = (byte)((msgLeft >> 16) & 0xFF);
                    fragment[8] = (byte)((msgLeft >> 8) & 0xFF);
                    fragment[9] = (byte)(msgLeft & 0xFF);

                    // Copy data
                    Array.Copy(tmp, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + position,
                        fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE,
                        len);

                    // Send fragment
                    if (shim_write(_tunnel, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + len, 0)
                        != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + len)
                    {
                        // A short write stops sending the remaining fragments; the write wrapper
                        // has already closed the tunnel if it was current.
                        success = false;
                        break;
                    }

                    position += len;
                }
                return success;
            }
            else
            {
                // The length field counts the compression byte and the payload.
                tmp[2] = (byte)(totSize / 256);
                tmp[3] = (byte)(totSize % 256);
                return shim_write(_tunnel, tmp, CTRL_MSG_HDR_SIZE + totSize, 0) ==
                       CTRL_MSG_HDR_SIZE + totSize;
            }
        }

        /// <summary>
        /// Has the same name as the statically imported SslWrapper.shim_write, so every write in
        /// this class goes through this check; it returns the shim's result unchanged.
        /// </summary>
        private int shim_write(uint tunnel, byte[] buf, int len, int timeout)
        {
            var ret = SslWrapper.shim_write(tunnel, buf, len, timeout);
            if (ret != len)
            {
                shim_get_last_error(tunnel, out var driverError);
                LogI($"Write failed: {driverError.ToLogString()}");
                // Only the current tunnel is closed; a failed write on a handle that was already
                // replaced leaves the new tunnel running.
                if (tunnel == _tunnel)
                {
                    CloseTunnel();
                }
            }

            return ret;
        }
    }
}
