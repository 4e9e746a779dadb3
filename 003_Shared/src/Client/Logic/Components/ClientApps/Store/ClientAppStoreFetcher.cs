/*
 * Binds one entitlement id to the shared store and resolves it to a client app on demand. Each
 * call searches the store anew, so the result reflects the latest update.
 */
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store;

public class ClientAppStoreFetcher
{
    private readonly string _entitlementId;
    private readonly ClientAppStore _clientAppStore;

    public ClientAppStoreFetcher(string entitlementId, ClientAppStore clientAppStore)
    {
        _entitlementId = entitlementId;
        _clientAppStore = clientAppStore;
    }

    public ClientApp GetClientApp()
    {
        // The match is against ClientApp.Id, not against its EntitlementId property.
        if (!_clientAppStore.TryGetStoredApp(_entitlementId, out var storedClientApp))
        {
            // A missing app raises an exception rather than returning a default value.
            throw new MissingIdException($"Could not retrieve stored client app with entitlement ID '{_entitlementId ?? "null"}'");
        }

        return storedClientApp.ClientApp;
    }
}
