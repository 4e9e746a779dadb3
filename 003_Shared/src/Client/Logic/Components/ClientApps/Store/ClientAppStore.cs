/*
 * Holds the client apps reported by each app source, keyed by source id. Each app is paired with
 * its source's connection state at update time. Lookups, updates and pruning all run under one
 * lock, while GetStoredApps hands out the live dictionary itself. The synchronizer prunes and
 * refreshes the store, and fetchers look apps up by id across all sources.
 */
using System.Collections.Concurrent;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store;

public class ClientAppStore
{
    private readonly ConcurrentDictionary<string, IEnumerable<StoredClientApp>> _storedSourceClientApps;
    private readonly object _storeLock = new();

    public ClientAppStore()
    {
        _storedSourceClientApps = new ConcurrentDictionary<string, IEnumerable<StoredClientApp>>();
    }

    public ConcurrentDictionary<string, IEnumerable<StoredClientApp>> GetStoredApps()
    {
        lock (_storeLock)
        {
            // The lock covers only the return; the caller receives the dictionary field itself.
            return _storedSourceClientApps;
        }
    }

    public bool TryGetStoredApp(string entitlementId,
        out StoredClientApp foundStoredClientApp)
    {
        lock (_storeLock)
        {
            // A linear search over every source in which the first app with a matching Id wins.
            // Dictionary enumeration order is not defined, so a duplicate id in two sources may
            // return either app.
            foreach (var apps in _storedSourceClientApps.Values)
            {
                foreach (var app in apps)
                {
                    if (app.ClientApp.Id != entitlementId) continue;

                    foundStoredClientApp = app;
                    return true;
                }
            }

            // default gives a StoredClientApp with Connected false and a default ClientApp.
            foundStoredClientApp = default;
            return false;
        }
    }

    public bool StoredAppExists(string entitlementId)
    {
        return TryGetStoredApp(entitlementId, out _);
    }

    public void Update(string storeId, bool sourceConnected, IEnumerable<ClientApp> clientAppsEnumerable)
    {
        lock (_storeLock)
        {
            // ToList snapshots the caller's sequence now, but the Select over it stays lazy and
            // wraps the apps each time the stored value is enumerated.
            var storedApps = clientAppsEnumerable.ToList().Select(app => new StoredClientApp(sourceConnected, app));

            // Removing and then adding replaces any previous apps for this source as a whole.
            if (_storedSourceClientApps.ContainsKey(storeId))
            {
                _ = _storedSourceClientApps.TryRemove(storeId, out _);
            }

            _ = _storedSourceClientApps.TryAdd(storeId, storedApps);
        }
    }
        
    public void RemoveUnusedSources(IEnumerable<string> existingIdsEnumerable)
    {
        lock (_storeLock)
        {
            // Materialized once so the list can be searched for each stored key.
            var existingIds = existingIdsEnumerable.ToList();

            var storedApps = new List<string>();
            foreach (var source in _storedSourceClientApps)
            {
                if (!existingIds.Contains(source.Key))
                {
                    storedApps.Add(source.Key);
                }
            }

            // Removal runs after the enumeration, over the collected keys; for example, stored a,
            // b and c with only b existing removes a and c.
            foreach (var id in storedApps)
            {
                _ = _storedSourceClientApps.TryRemove(id, out _);
            }
        }
    }
}
