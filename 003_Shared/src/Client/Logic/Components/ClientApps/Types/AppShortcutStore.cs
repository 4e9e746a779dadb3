/*
 * Groups app shortcuts under string keys and exposes them as one flat list ordered by name. Add
 * replaces the list under a key, and Merge fills in only the keys this store lacks.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public class AppShortcutStore
{
    private Dictionary<string, List<AppShortcut>> SiteAppShortcuts { get; }
        
    public AppShortcutStore()
    {
        SiteAppShortcuts = new Dictionary<string, List<AppShortcut>>();
    }

    public IEnumerable<AppShortcut> GetShortcuts()
    {
        var combinedList = new List<AppShortcut>();
        foreach (var entry in SiteAppShortcuts.Values)
        {
            combinedList.AddRange(entry);
        }

        // Sorting happens on every call over all keys, and shortcuts with equal names keep their
        // combined order.
        return combinedList.OrderBy(shortcut => shortcut.Name);
    }

    public void Add(string id, List<AppShortcut> shortcuts)
    {
        // Removing first avoids the duplicate-key exception that Dictionary.Add throws.
        if (SiteAppShortcuts.ContainsKey(id))
        {
            SiteAppShortcuts.Remove(id);
        }
            
        SiteAppShortcuts.Add(id, shortcuts);
    }

    public void Clear()
    {
        SiteAppShortcuts.Clear();
    }
        
    public void Merge(AppShortcutStore newStore)
    {
        foreach (var storeEntry in newStore.SiteAppShortcuts)
        {
            var key = storeEntry.Key;
            // Example: this store has key a and newStore has a and b; only b is added, and a keeps
            // this store's list.
            if (!SiteAppShortcuts.ContainsKey(key))
                Add(key, storeEntry.Value);
        }
    }
}
