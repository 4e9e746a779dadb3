/*
 * Holds per-host address lists that DNSLookup checks before resolving; nothing is stored or
 * returned until Enable is called. Entries have no expiry of their own. They are dropped when
 * Update receives an empty list, or when ReportConnectivity has seen hosts down for two minutes of
 * reports. UpdateLock guards cache writes and HealthLock guards the unhealthy timestamp.
 * AddressesChanged is raised outside both locks after any addition, change or removal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Shared.Debug;

namespace Shared.Utility.Url;

public static class DnsCache
{
    public static event Action AddressesChanged;

    // Re-resolve only after a connection has failed consistently
    private static readonly TimeSpan Ttl = TimeSpan.FromMilliseconds(120000);

    /// <summary>
    /// Host keys ignore case, so "Example.com" and "example.com" share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IPAddress[]> Cache =
        new ConcurrentDictionary<string, IPAddress[]>(StringComparer.OrdinalIgnoreCase);

    private static readonly object HealthLock = new object();
    private static readonly object UpdateLock = new object();

    private static bool _enabled;
    private static DateTime? _unhealthySince;

    public static void Enable() => _enabled = true;

    /// <summary>
    /// Also clears the entries and the health clock, so a later Enable starts empty.
    /// </summary>
    public static void DisableForTesting()
    {
        _enabled = false;
        Clear();
    }

    public static bool TryGet(string host, out IPAddress[] ips)
    {
        if (_enabled && Cache.TryGetValue(host, out IPAddress[] cached))
        {
            // Returns a copy, so callers cannot change the cached array.
            ips = (IPAddress[])cached.Clone();
            return true;
        }

        ips = [];
        return false;
    }

    public static void Update(string host, IPAddress[] ips)
    {
        if (!_enabled)
        {
            return;
        }

        // A null or empty list is logged as a removal.
        Log.Info($"DNS cache {(ips is { Length: > 0 } ? "update" : "remove")}: {host}");

        if (ips is not { Length: > 0 })
        {
            if (Remove(host))
            {
                AddressesChanged?.Invoke();
            }

            return;
        }

        bool changed;

        lock (UpdateLock)
        {
            // The lists are compared as sets, so the same addresses in another order count as
            // unchanged and raise no event, though the stored array is still replaced.
            changed = !Cache.TryGetValue(host, out IPAddress[] previous) || !previous.ToHashSet().SetEquals(ips);
            Cache[host] = (IPAddress[])ips.Clone();
        }

        // Raised after the lock is released, so handlers do not run while UpdateLock is held.
        if (changed)
        {
            AddressesChanged?.Invoke();
        }
    }

    private static bool Remove(string host)
    {
        lock (UpdateLock)
        {
            return Cache.TryRemove(host, out _);
        }
    }

    public static void Clear()
    {
        lock (UpdateLock)
        {
            Cache.Clear();
        }

        lock (HealthLock)
        {
            _unhealthySince = null;
        }
    }

    public static void ReportConnectivity(IReadOnlyCollection<string> downHosts)
        => ReportConnectivityInternal(downHosts, DateTime.UtcNow);

    public static void ReportConnectivityForTesting(IReadOnlyCollection<string> downHosts, DateTime now)
        => ReportConnectivityInternal(downHosts, now);

    /// <summary>
    /// The clock is shared by all hosts. Example: a report with down hosts at 0 s starts it; a
    /// report at 60 s does nothing; one at 120 s removes the listed hosts and restarts the clock at
    /// 120 s. Any report with no down hosts resets it.
    /// </summary>
    private static void ReportConnectivityInternal(IReadOnlyCollection<string> downHosts, DateTime now)
    {
        if (!_enabled)
        {
            return;
        }

        int removed = 0;

        lock (HealthLock)
        {
            if (downHosts.Count == 0)
            {
                _unhealthySince = null;
                return;
            }

            _unhealthySince ??= now;

            if (now - _unhealthySince.Value >= Ttl)
            {
                _unhealthySince = now;

                foreach (string host in downHosts)
                {
                    Log.Info($"DNS cache remove: {host}");

                    // UpdateLock is taken inside HealthLock here; Clear takes the two locks one
                    // after the other and never nests them.
                    if (Remove(host))
                    {
                        removed++;
                    }
                }
            }
        }

        if (removed > 0)
        {
            AddressesChanged?.Invoke();
        }
    }
}
