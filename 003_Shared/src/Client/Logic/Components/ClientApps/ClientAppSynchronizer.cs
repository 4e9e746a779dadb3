/*
 * Keeps the action center's list of app shortcuts in step with the app sources and with a base
 * list parsed from entitlements. SynchronizeAppList first prunes and refreshes the shared
 * ClientAppStore from the providers, then rebuilds the shortcuts; SynchronizeApps only rebuilds
 * them. StoreInitialList replaces the base shortcut store. Each rebuild merges that base store
 * under the shortcuts built from the stored apps.
 */
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ClientApps;

public class ClientAppSynchronizer
{
    private ClientAppStore _clientAppStore;
    private IActionCenter _actionCenter;
    private AppShortcutStore _baseShortcutStore;

    /// <summary>
    /// True only after a successful StoreInitialList, and only until the next SynchronizeApps
    /// resets it.
    /// </summary>
    public bool InitialListUpdated { get; private set; }

    public ClientAppSynchronizer(ClientAppStore clientAppStore, IActionCenter actionCenter)
    {
        _clientAppStore = clientAppStore;
        _actionCenter = actionCenter;
        // Starts empty, so a rebuild before StoreInitialList yields only the shortcuts built from
        // stored apps.
        _baseShortcutStore = new AppShortcutStore();
    }

    public void SynchronizeAppList(ICollection<IClientAppSourceProvider> appSourcesEnumerable)
    {
        // Sources must be updated before the rebuild, since UpdateAppList reads the store.
        SynchronizeSources(appSourcesEnumerable);
        SynchronizeApps();
    }
    
    public void SynchronizeApps()
    {
        InitialListUpdated = false;
        UpdateAppList();
    }

    private void SynchronizeSources(ICollection<IClientAppSourceProvider> appSources)
    {
        // Drops stored entries for sources no longer present before any update, so apps of removed
        // providers are gone by the next rebuild.
        _clientAppStore.RemoveUnusedSources(appSources.Select(provider => provider.Id));

        foreach (var source in appSources)
        {
            // An unchanged source is skipped, which leaves its earlier stored apps in place.
            if (source is not { SourceChanged: true })
                continue;

            var id = source.Id;
            var sourceApps = source.ConsumeClientApps();
            // A null result also keeps the previous stored entry for this source.
            if (sourceApps is null)
            {
                Log.Debug(id.CreateCallerLog("App source is empty."));
                continue;
            }
            // The plural is used only above one, so a count of 0 or 1 logs "app".
            Log.Info(id.CreateCallerLog($"App source is {(source.IsOnline ? "online" : "offline")} with {sourceApps.Count} client {(sourceApps.Count > 1 ? "apps" : "app")}."));
            
            // The join over all apps is built only when debug logging is on.
            if (Log.IsDebugEnabled)
                Log.Debug(id.CreateCallerLog("Client apps: [" + string.Join(", ", sourceApps.Select(app => "{" + app + "}")) + "]."));
            
            _clientAppStore.Update(source.Id, source.IsOnline, sourceApps);
        }
    }

    public void StoreInitialList(IEnumerable<SiteEntitlements> entitlementTokens)
    {
        try
        {
            _baseShortcutStore = ClientAppParser.ParseEntitlementApps(entitlementTokens);
            InitialListUpdated = true;
        }
        catch (Exception e)
        {
            // On a parse failure the previous base store and the flag stay as they were.
            Log.Error("Could not parse apps '" + e.Message + "'");
        }
    }

    private void UpdateAppList()
    {
        var controlChannelAppShortcutStore = AppShortcut.FromClientApps(_clientAppStore.GetStoredApps());
              
        // Merge adds base entries only for keys the store-derived list lacks, so a source's
        // shortcuts win over the entitlement ones under the same key.
        controlChannelAppShortcutStore.Merge(_baseShortcutStore);
        // The action center's store is replaced by the merged one.
        _actionCenter.AppShortcutStore = controlChannelAppShortcutStore;
    }
}
