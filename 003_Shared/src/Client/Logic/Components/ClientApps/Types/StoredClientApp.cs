/*
 * Pairs a client app with whether its source was online when ClientAppStore.Update stored it.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types;

public struct StoredClientApp
{
    public StoredClientApp(bool connected, ClientApp clientApp)
    {
        Connected = connected;
        ClientApp = clientApp;
    }

    public bool Connected { get; }
    public ClientApp ClientApp { get; }
}
