/*
 * Base for client hosts: it builds a BusinessLogic from a LogicFactory, starts it on a thread-pool
 * task and lets subclasses await that task. If StartBusinessLogic has not run,
 * WaitForBusinessLogicThreadAsync returns at once. Disposal runs at most once, guarded by an
 * interlocked flag, and shuts the logic down before disposing it and the telemetry bootstrapper.
 * When the log level allows, output from the native SSL and FIDO2 shims is routed into Log.Debug.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Telemetry;
using Shared.Utility.Version;
using System.Net;
using System.Threading;

namespace Shared.Client.App;

public class ApplicationContext : IAsyncDisposable
{
    private readonly Os? _osInformation;

    private readonly BusinessLogic _businessLogic;
    private readonly TelemetryBootstrapper _telemetryBootstrapper;
    private Task? _businessLogicTask;
    private int _disposed;

    /// <summary>
    /// Keeping the callback delegates in static fields keeps them reachable for as long as the
    /// shims may call them.
    /// </summary>
    private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
    private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;

    protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
    {
        _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
        _osInformation = logicFactory.OsInformation;
        _telemetryBootstrapper = logicFactory.TelemetryBootstrapper;
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and runs
        // DisposeAsyncCore; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return; // Multiple dispose is harmless
        }

        await DisposeAsyncCore().ConfigureAwait(false);
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        _businessLogic.Shutdown();
        await _businessLogic.DisposeAsync().ConfigureAwait(false);
        _telemetryBootstrapper.Dispose();
    }

    protected void ShutdownBusinessLogic()
    {
        Log.Debug("Shutdown business logic");
        _businessLogic.Shutdown();
    }

    protected async Task StartBusinessLogic()
    {
        await _businessLogic.WaitForReady();
        Log.Info("Process starting.");
        Log.Info($"Running as user '{Environment.UserName}'.");
        Log.Info($"Client Version: {ApplicationVersion.Current().Version}");
        Log.Info($"OS Information: {_osInformation?.Name} {_osInformation?.Version}");
        Log.Info($"Runtime Version: {Environment.Version}");
        Log.Info($"Hostname: {Environment.MachineName}");
        Log.Info($"DNS Hostname: {Dns.GetHostName()}");

        SetShimLogging();

        Log.Info($"Using: {SslWrapper.shim_get_ssl_version()}");

        // Task.Run returns without waiting; the stored task is what
        // WaitForBusinessLogicThreadAsync awaits.
        _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());
        Log.Debug("BusinessLogic Thread ended");
    }

    private static void SetShimLogging()
    {
        // The shim callbacks are installed only at Level2 or lower; at any higher level native
        // logging is left unset.
        if (Log.Level > LogLevel.Level2)
        {
            return;
        }

        SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
        Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
    }

    private static void LogFunction(string text)
    {
        Log.Debug($"SHIM: '{text}'");
    }

    protected async Task WaitForBusinessLogicThreadAsync()
    {
        Log.Debug("Waiting for logic thread to end");
        if (_businessLogicTask == null)
        {
            return;
        }

        // No timeout here since it will take however long to install the update
        await _businessLogicTask.ConfigureAwait(false);
        Log.Debug("Logic thread ended");
    }
}
