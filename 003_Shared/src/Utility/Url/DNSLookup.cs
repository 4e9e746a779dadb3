/*
 * Resolves a host name to addresses. It answers from DnsCache first; otherwise it uses the
 * replaceable Resolver delegate or the system DNS, racing the lookup against a timeout given in
 * seconds. Successful results are written back to the cache.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Debug;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    /// <summary>
    /// When set, this replaces system DNS and runs on the thread pool; if it returns no addresses,
    /// ResolveWith throws an IOException.
    /// </summary>
    public static Func<string, IPAddress[]> Resolver { get; set; }

    public static async Task<IPHostEntry> ResolveAsync(string host, int timeout)
    {
        if (DnsCache.TryGet(host, out IPAddress[] cached))
        {
            Log.Info($"Resolved '{host}' from DNS cache: {string.Join(",", cached)}");
            return new IPHostEntry { HostName = host, AddressList = cached };
        }

        // Copied to a local so that a concurrent change to Resolver cannot swap it between the
        // null check and the call.
        Func<string, IPAddress[]> resolver = Resolver;
        Task<IPHostEntry> task = resolver != null
            ? Task.Run(() => ResolveWith(resolver, host))
            : SystemResolveAsync(host);
        // The timeout is in seconds, so 10 waits 10000 ms. On timeout the lookup task is not
        // cancelled and goes on running unobserved.
        if (await Task.WhenAny(task, Task.Delay(timeout * 1000)).ConfigureAwait(false) != task)
        {
            throw new IOException($"Timeout when looking up '{host}'.");
        }

        IPHostEntry entry = await task.ConfigureAwait(false);
        DnsCache.Update(host, entry.AddressList);
        return entry;
    }

    private static Task<IPHostEntry> SystemResolveAsync(string host)
        => Dns.GetHostEntryAsync(host, Socket.OSSupportsIPv6 ? AddressFamily.Unspecified : AddressFamily.InterNetwork);

    private static IPHostEntry ResolveWith(Func<string, IPAddress[]> resolver, string host)
    {
        IPAddress[] ips = resolver(host);
        if (ips.Length == 0)
        {
            throw new IOException($"No addresses found for '{host}'.");
        }

        return new IPHostEntry { HostName = host, AddressList = ips };
    }
}
