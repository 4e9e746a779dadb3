/*
 * Hosts the client as a system service. A ServiceListener accepts headless connections, which are
 * parsed against the configuration manager and Setup and handled by a ServiceUiHandler, while the
 * business logic runs alongside it. The base context is built with waitForReady set to false.
 * StartServiceAsync starts the listener before the business logic and can block until the logic
 * task ends.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App;

public class ServiceApp : ApplicationContext, ISystemService
{
    private readonly ServiceListener _serviceListener;
    private readonly ServiceUiHandler _serviceUiHandler;

    public ServiceApp(
        StatusProvider statusProvider,
        IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager configurationManager,
        IPlatformTools platformTools,
        LogicFactory logicFactory,
        string? workingDirectory = null
    )
        : base(logicFactory, false)
    {
        _serviceUiHandler = new ServiceUiHandler(statusProvider, configurationManager, platformTools);
        _serviceListener = new ServiceListener(
            communicationServerFactory,
            new HeadlessConnectionFactory(new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup), _serviceUiHandler)
            ,
            workingDirectory);
    }

    /// <summary>
    /// Tear-down runs in this order: the UI handler is disposed, then the logic is told to shut
    /// down and its task is awaited, then the listener is disposed, and the base class finally
    /// disposes the logic and telemetry.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        _serviceUiHandler.Dispose();
        ShutdownBusinessLogic();
        await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
        _serviceListener.Dispose();
        await base.DisposeAsyncCore().ConfigureAwait(false);
    }

    public async Task StartServiceAsync(bool blocking = false)
    {
        _serviceListener.Start();

        await StartBusinessLogic().ConfigureAwait(false);

        if (blocking)
        {
            await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
        }
    }
}
