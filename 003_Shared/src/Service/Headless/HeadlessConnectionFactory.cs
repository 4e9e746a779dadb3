using Shared.Service.Configurator;
using Shared.Service.Interfaces;

namespace Shared.Service.Headless;

/// <summary>
/// Gives each configurator connection its own JSON-RPC service; all of them share the parser and
/// the UI handler.
/// </summary>
public class HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler) : IJsonRpcServiceOnConnectionFactory
{
    public object CreateService() => new HeadlessJsonRpcService(configureParser, serviceUiHandler);
}
