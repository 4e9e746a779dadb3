using Shared.Service.Configurator;

namespace Shared.Service.Headless;

/// <summary>
/// The configurator's JSON-RPC service of the headless client; logging out is left to the UI
/// handler.
/// </summary>
public class HeadlessJsonRpcService(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
    : ConfiguratorJsonRpcService(configureParser, serviceUiHandler)
{
    protected override void Logout() => serviceUiHandler.Logout();
}
