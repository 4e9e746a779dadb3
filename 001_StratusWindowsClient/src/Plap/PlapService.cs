/*
 * Hosts the PLAP side of the service: a ServiceListener whose RPC services come from
 * PlapJsonRpcServiceFactory, and a PlapApp that runs the client logic. StartServiceAsync registers
 * a logger for unhandled exceptions, starts the listener and then runs the app. With blocking set,
 * it waits until the app's logic thread ends.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;

namespace Stratus.WindowsClient.Plap;

internal class PlapService : ISystemService, IAsyncDisposable
{
    private readonly ServiceListener _plapListener;
    private readonly PlapApp _application;

    public PlapService(StatusProvider statusProvider,
        IConfiguratorManager configuratorManager,
        IServiceServerCommunicationFactory communicationServerFactory,
        LogicFactory logicFactory, IPlapSessionConsumer plapSessionConsumer)
    {
        _plapListener = new ServiceListener(communicationServerFactory,
            new
                PlapJsonRpcServiceFactory(statusProvider, configuratorManager, plapSessionConsumer), null);
        
        _application = new PlapApp(logicFactory);
    }

    public async ValueTask DisposeAsync()
    {
        _plapListener.Dispose();
        await _application.DisposeAsync().ConfigureAwait(false);
    }

    public async Task StartServiceAsync(bool blocking = false)
    {
        var currentDomain = AppDomain.CurrentDomain;

        // Every call registers another handler, so calling this twice logs each unhandled
        // exception twice.
        currentDomain.UnhandledException += UnhandledExceptionHandler;

        void UnhandledExceptionHandler(object _, UnhandledExceptionEventArgs args)
        {
            var e = (Exception)args.ExceptionObject;
            Log.Fatal(LogExtensions.CreateCallerLog("SSO service", $"Unhandled exception '{e}'"));
        }
        // The listener is started before the app. Run is awaited, so with blocking set this call
        // returns only after the business logic thread finishes.
        _plapListener.Start();
        await _application.Run(blocking);
    }
}
