/*
 * Runs the client as an ApplicationContext that also owns a replaceable service listener built by
 * the injected factory. RunUntilExit starts the business logic, then creates and starts a
 * listener, then awaits the logic task. Each listener created here has OnShutdown wired to
 * ShutdownBusinessLogic, and it is unwired before disposal so that a discarded listener can no
 * longer stop the logic. RestartServiceListenerIfNeededAsync builds a listener when none exists;
 * otherwise it pings the current one and raises OnServiceListenerReady when it answers.
 */
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App;

public class App : ApplicationContext
{
    private readonly IServiceListenerFactory _serviceListenerFactory;

    // I want to glance at it more easily in simple cases.
    // ReSharper disable once InconsistentNaming
    private const bool _isDebug = false;
    public const bool DefaultQuitOnConnectionLost = true;
    public event Action? OnServiceListenerReady;

    // We have to defer initialization of these otherwise they will be subscribed to the wrong `this`
    private IServiceListener? _serviceListener;

    /// <summary>
    /// Passes true as waitForReady when the base class builds the business logic.
    /// </summary>
    public App(LogicFactory logicConfig, IServiceListenerFactory serviceListenerFactory) : base(logicConfig, true)
    {
        _serviceListenerFactory = serviceListenerFactory;
    }

    public static void RegisterAppExceptionHandler()
    {
        // Only logs the exception as fatal.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Exception e = (Exception)args.ExceptionObject;
            Log.Fatal("App".CreateCallerLog($"Unhandled exception '{e}"));
        };
    }

    public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType?> func)
    {
        return func()!;
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        // Unsubscribing first means a shutdown raised while the listener is disposed no longer
        // reaches the business logic.
        if (_serviceListener is not null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
            _serviceListener = null;
        }

        await base.DisposeAsyncCore().ConfigureAwait(false);
    }

    public async Task RestartServiceListenerIfNeededAsync()
    {
        if (_serviceListener is null)
        {
            RestartServiceListener();
            return;
        }

        if (await CheckServiceListenerAsync().ConfigureAwait(false))
        {
            OnServiceListenerReady?.Invoke();
        }
    }

    private async Task<bool> CheckServiceListenerAsync()
    {
        if (_serviceListener == null)
        {
            return false;
        }

        // Tries three pings and waits one second after each failed one except the last, so a
        // listener that never answers costs two pauses before it is replaced.
        const int attempts = 3;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            if (await _serviceListener.PingAsync(1000))
            {
                return true;
            }


            if (attempt < attempts - 1)
            {
                await Task.Delay(1000);
            }
        }

        Log.Warn("Failed to ping UI - restarting service listener");
        // Returns false even after restarting, so the caller does not raise OnServiceListenerReady
        // for the new listener; the null path above does not raise it either.
        RestartServiceListener();

        return false;
    }

    public void RestartServiceListener()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
        }

        _serviceListener = _serviceListenerFactory.CreateServiceListener();
        // Subscribing before Start means a shutdown raised as soon as the listener runs still
        // reaches the business logic.
        _serviceListener.OnShutdown += ShutdownBusinessLogic;
        _serviceListener.Start();
    }

    public async Task RunUntilExit()
    {
        await StartBusinessLogic().ConfigureAwait(false);
        RestartServiceListener();
        await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
    }
}
