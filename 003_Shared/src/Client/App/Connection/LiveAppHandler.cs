/*
 * Manages incoming UI connections, each wrapped in an EmpowerLiveApp made by the factory and kept
 * in a list that is guarded by one lock. Unless multiple connections are allowed, a second
 * connection is rejected while one is active. When a connection drops, it is removed and disposed.
 * If quitting on connection loss is enabled and no connection remains, a one-shot timer requests
 * shutdown after 10 seconds. A new connection cancels that pending timer. Once Dispose has run,
 * disconnect teardown does nothing.
 */
using System.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Communication;
using Shared.Debug;

namespace Shared.Client.App.Connection;

public class LiveAppHandler
{
    private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
    private readonly bool _quitOnConnectionLost;
    private readonly Action _requestShutdown;
    private readonly bool _allowMultipleConnections;

    /// <summary>
    /// Set by Dispose; from then on, TearDownLiveApp neither removes, disposes nor schedules
    /// shutdown.
    /// </summary>
    private bool _disposing;
    /// <summary>
    /// Pending shutdown timer, replaced in DelayedShutdown and cancelled by the next CreateLiveApp.
    /// </summary>
    private Timer? _delayTimer;
    private readonly List<EmpowerLiveApp> _connections;
    private readonly object _lock;

    public LiveAppHandler(EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, Action requestShutdown, bool allowMultipleConnections = false)
    {
        _empowerLiveAppFactory = empowerLiveAppFactory;
        _quitOnConnectionLost = quitOnConnectionLost;
        _requestShutdown = requestShutdown;
        _allowMultipleConnections = allowMultipleConnections;

        _connections = [];
        _lock = new object();
    }

    public void Dispose(bool killConnections)
    {
        _disposing = true;

        // With false, the handler only stops reacting to disconnects and leaves live connections
        // running.
        if (killConnections)
        {
            KillConnections();
        }
    }

    private void KillConnections()
    {
        lock (_lock)
        {
            foreach (var connection in _connections)
            {
                connection.Dispose();
            }

            _connections.Clear();
        }
    }

    public IDisposable? CreateLiveApp(ITextMessageCommunication communication)
    {
        lock (_lock)
        {
            // With the default false and one tracked connection, Count is 1, so the caller gets
            // null and the new communication is not wrapped.
            if (!_allowMultipleConnections && _connections.Count > 0)
            {
                Log.Warn("Rejected incoming UI connection because a UI connection is already active.");
                return null;
            }

            // Disposing the timer cancels a shutdown scheduled after an earlier disconnect, so
            // reconnecting within 10 seconds keeps the client alive.
            _delayTimer?.Dispose();
            _delayTimer = null;
        }

        var liveApp = _empowerLiveAppFactory.Create(communication);

        StartLiveAppConnection(liveApp);

        return liveApp;
    }

    private void StartLiveAppConnection(EmpowerLiveApp liveApp)
    {
        lock (_lock)
        {
            _connections.Add(liveApp);
        }

        StartConnectionWorker(liveApp);

        Log.Info("UI has connected to service.");
    }

    private void StartConnectionWorker(EmpowerLiveApp liveApp)
    {
        liveApp.Start();

        liveApp.OnDisconnect += () =>
        {
            Log.Info("UI connection has disconnected.");

            TearDownLiveApp(liveApp);
        };
    }

    private void TearDownLiveApp(EmpowerLiveApp liveApp)
    {
        var removed = false;
        // A connection already cleared by KillConnections, or torn down once before, gives removed
        // false and is skipped below, so it is not disposed twice.
        if (!_disposing)
        {
            lock (_lock)
            {
                removed = _connections.Remove(liveApp);
            }
        }

        if (!_disposing)
        {
            if (!removed)
            {
                return;
            }

            if (_quitOnConnectionLost)
            {
                // Monitor locks are reentrant, so DelayedShutdown taking _lock again on this
                // thread does not deadlock.
                lock (_lock)
                {
                    if (_connections.Count == 0)
                    {
                        DelayedShutdown();
                    }
                }
            }
        }

        if (!_disposing)
        {
            liveApp.Dispose();
        }
    }

    public Task<bool> PingAsync(int timeoutMilliseconds)
    {
        var connection = FetchConnection();
        if (connection != null)
        {
            return connection.PingAsync(timeoutMilliseconds);
        }

        Log.Debug("Ping requested but no UI connection is available.");
        return Task.FromResult(false);
    }

    private void DelayedShutdown()
    {
        Log.Info("Lost connection to UI. Will shut down client in 10s if no new connection is established.");

        lock (_lock)
        {
            // Due time 10 * 1000 = 10000 ms and period -1, so the callback runs once.
            _delayTimer = new Timer(_ =>
            {
                Log.Info("Shutting down the service because the UI connection is lost.");

                _requestShutdown();
            }, null, 10 * 1000, -1);
        }
    }

    private EmpowerLiveApp? FetchConnection()
    {
        lock (_lock)
        {
            // With several connections, pings go to the oldest one still tracked.
            return _connections.FirstOrDefault();
        }
    }
}
