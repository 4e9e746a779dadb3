/*
 * Resolves a URI's host to a list of IP addresses and hands them out one at a time as targets for
 * a JSON REST connection. ResolveIpsAsync must run first. It resets the cursor, shuffles the list,
 * and moves the address that headed the previous list to the front. HasMoreIps, GetIp and NextIp
 * share the cursor, and once it passes the end, the host's DnsCache entry is replaced with an
 * empty list. CreateRestAsync connects to the address at the cursor, or passes a null address when
 * nothing was ever resolved.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;

using Shared.Utility.Url;

namespace Shared.Communication.Rest.Factory
{
    public class JsonRestConnectionFactory
    {
        private readonly Uri _uri;
        private readonly int? _connectionTimeout;

        /// <summary>
        /// Stays null until the first lookup that returns addresses, and is then kept, so a later
        /// failed lookup can reuse the old list.
        /// </summary>
        private IPAddress[] _lookUpIPs;
        private int _ipPos;

        public JsonRestConnectionFactory(Uri uri, int? connectionTimeout = null)
        {
            _uri = uri;
            _connectionTimeout = connectionTimeout;
        }

        public async Task ResolveIpsAsync()
        {
            IPAddress previousIP = null;
            if (_lookUpIPs != null)
            {
                // After prioritising, index 0 is the address that was tried first last time.
                previousIP = _lookUpIPs[0];
            }
            _ipPos = 0;

            //If resolving a new IP fails, the old IP should be used.
            var (_, newIPs) = await UrlLookup.LookUpAsync(_uri).ConfigureAwait(false);
            if (newIPs == null)
            {
                if (_lookUpIPs == null)
                {
                    // Nothing has been resolved yet, so the list stays null and HasMoreIps reports
                    // false.
                    return;
                }

                Log.Info("Falling back to the previous IP list: " + _lookUpIPs.ToArrayString());
            }
            else
            {
                _lookUpIPs = newIPs;
            }

            Randomizer.Randomize(_lookUpIPs);
            PrioritizePreferredIp(previousIP, _lookUpIPs);
        }

        /// <summary>
        /// Prioritizes the previous IP.
        /// </summary>
        public static void PrioritizePreferredIp(IPAddress previousIP, IPAddress[] lookUpIPs)
        {
            if (previousIP != null)
            {
                // Example: list [B, A, C] with previous A gives i = 1, B shifts to index 1 and A
                // goes to 0, giving [A, B, C] with the others' order kept. If previous is absent
                // or already first, the list is unchanged.
                var i = Array.FindIndex(lookUpIPs, ip => Equals(ip, previousIP));

                if (i != -1 && !Equals(lookUpIPs[0], previousIP))
                {
                    while (i > 0)
                    {
                        lookUpIPs[i] = lookUpIPs[i - 1];
                        --i;
                    }

                    lookUpIPs[0] = previousIP;
                }
            }
        }

        /// <summary>
        /// The IP being tried, or null when none is left.
        /// </summary>
        public string GetIp()
        {
            return HasMoreIps() ? _lookUpIPs[_ipPos].ToString() : null;
        }

        public bool HasMoreIps()
        {
            // With a null list the lifted comparison is false.
            return _ipPos < _lookUpIPs?.Length;
        }

        public void NextIp()
        {
            _ipPos++;
            if (!HasMoreIps())
            {
                DnsCache.Update(_uri.Host, []);
            }
        }

        public async Task<RestBase> CreateRestAsync(string p12, SpaConfig spa, string overrideSrcIp)
        {
            var ipAddress = _lookUpIPs?[_ipPos].ToString();
            return await JsonRestFactory.CreateJsonRestAsync(_uri, p12, spa, overrideSrcIp, _connectionTimeout, ipAddress).ConfigureAwait(false);
        }
    }
}
