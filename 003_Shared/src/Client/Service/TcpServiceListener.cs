using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Ssl.Server;
using Shared.Websocket.Server;

namespace Shared.Client.Service;

/// <summary>
/// Serves the UI over WebSocket on a loopback TCP port: each accepted socket is upgraded (checked
/// against the UI auth token when one is set) and becomes a live app connection.
/// </summary>
public class TcpServiceListener : IServiceListener
{
    private readonly TcpSocketListener _listener;
    private readonly LiveAppHandler _liveAppHandler;
    private readonly string? _uiAuthToken;

    public event Action? OnShutdown;

    public TcpServiceListener(EmpowerLiveAppFactory empowerLiveAppFactory, int port, bool quitOnConnectionLost, string? uiAuthToken = null)
    {
        _uiAuthToken = uiAuthToken;
        _liveAppHandler = new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost, () => OnShutdown?.Invoke());
        // The listener keeps accepting: a rejected or second UI must not end it; the live app
        // handler decides which connection is served.
        _listener = new TcpSocketListener(port, "UiWebsocketListener", false);
        _listener.OnConnectionOpen += HandleConnectionOpen;
    }

    public void Start()
    {
        _listener.Start();
    }

    public void Dispose()
    {
        Dispose(true);
    }

    public void Dispose(bool killConnections)
    {
        _listener.Dispose();
        _liveAppHandler.Dispose(killConnections);
    }

    public Task<bool> PingAsync(int timeoutMilliseconds)
    {
        return _liveAppHandler.PingAsync(timeoutMilliseconds);
    }

    private void HandleConnectionOpen(ICommunication socket)
    {
        // The upgrade handshake reads blocking, so it runs off the accept loop.
        Task.Run(() =>
        {
            var connection = new WebsocketServerConnection(socket, "Ui");
            try
            {
                if (!connection.Start(_uiAuthToken))
                {
                    // Refused before the upgrade: only the socket is open.
                    socket.Dispose();
                    return;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"UI WebSocket handshake failed: {e.Message}");
                socket.Dispose();
                return;
            }

            // A null result means another UI is already served; the connection is closed here.
            if (_liveAppHandler.CreateLiveApp(connection) == null)
            {
                connection.Dispose();
            }
        });
    }
}
