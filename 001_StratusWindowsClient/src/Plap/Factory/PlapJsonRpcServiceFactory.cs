/*
 * Creates a JSON-RPC service object for each connection, reusing one login handler, one configure
 * parser and the injected session consumer for every service it creates.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.RpcService;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;

namespace Stratus.WindowsClient.Plap.Factory;

public class PlapJsonRpcServiceFactory : IJsonRpcServiceOnConnectionFactory
{
    private readonly IPlapSessionConsumer _plapSessionConsumer;
    private readonly PlapLoginHandler _plapLoginHandler;
    private readonly ConfigureParser _configureParser;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage",
        "Ast001:Inject navigation fields using methods or constructor instead of property accessors",
        Justification = "Suppressed as it is a constructor")]
    public PlapJsonRpcServiceFactory(
        StatusProvider statusProvider,
        IConfiguratorManager configurationManager,
        IPlapSessionConsumer plapSessionConsumer)
    {
        _plapSessionConsumer = plapSessionConsumer;
        // These objects are built once here rather than in CreateService, so every service it
        // returns gets the same instances. The configure parser receives the Setup from the status
        // provider's app settings.
        _plapLoginHandler = new PlapLoginHandler(statusProvider, configurationManager);
        _configureParser = new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup);
    }

    public object CreateService()
    {
        return new PlapJsonRpcService(_plapLoginHandler, _configureParser, _plapSessionConsumer);
    }
}
