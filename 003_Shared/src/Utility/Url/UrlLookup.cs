/*
 * Resolves a URL's host and returns the URL with its host replaced by the first address, together
 * with all the addresses. IP literals skip DNS, and names go through DNSLookup with a 10-second
 * timeout. Any failure is logged and gives (null, null), the same result as a null input.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Utility.Url;

using System.Net;

public static class UrlLookup
{
    public static async Task<(Uri uri, IPAddress[] ips)> LookUpAsync(Uri url)
    {
        if (url == null)
        {
            return (null, null);
        }

        try
        {
            string host = url.Host;
            Log.Info($"Resolving hostname '{host}'");

            IPAddress[] ips;

            if (IPAddress.TryParse(host, out IPAddress ipAddress))
            {
                ips = [ipAddress];
            }
            else
            {
                IPHostEntry hostEntry = await DNSLookup.ResolveAsync(host, 10).ConfigureAwait(false);
                host = hostEntry.AddressList[0].ToString();
                ips = hostEntry.AddressList;
                Log.Info($"Resolved IPs: {ips.ToArrayString()}");
            }

            UriBuilder uriBuilder = new(url) { Host = host };
            return (uriBuilder.Uri, ips);
        }
        catch (AggregateException ex)
        {
            // Only the inner exception's message is logged for an AggregateException.
            Log.Warn($"Lookup of '{url.Host}' failed: {ex.InnerException?.Message}");
        }
        catch (Exception ex)
        {
            Log.Warn($"Lookup of '{url.Host}' failed: {ex.Message}");
        }

        return (null, null);
    }

    /// <summary>
    /// Returns only the rewritten URI and drops the address list; it is null on failure.
    /// </summary>
    public static async Task<Uri> LookUpUriAsync(Uri url)
    {
        (Uri uri, _) = await LookUpAsync(url).ConfigureAwait(false);
        return uri;
    }
}
