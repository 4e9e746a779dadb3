/*
 * Accepts connections from an ICommunicationServer and runs each one as an HttpServerConnection on
 * a thread-pool task. All connections share one IHttpExecutor. The listener begins only when Start
 * is called after construction. Dispose stops the listener, then signals every tracked connection
 * to stop.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server;

public class HttpServer : IDisposable
{
    private readonly IHttpExecutor _executor;
    private readonly ICommunicationServer _server;
    private readonly List<HttpServerConnection> _connections = [];

    public HttpServer(ICommunicationServer server, IHttpExecutor executor)
    {
        _server = server;
        _executor = executor;
        server.OnConnectionOpen += Server_OnConnectionOpen;
    }

    public void Start()
    {
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        
        HttpServerConnection[] connections;
        lock (_connections)
            connections = _connections.ToArray();
        
        foreach (var connection in connections)
            connection.Dispose();
    }

    private void Server_OnConnectionOpen(ICommunication connection)
    {
        Task.Run(async () =>
        {
            // The using declaration disposes the connection when Process returns, including when
            // it throws.
            using var httpConnection = new HttpServerConnection(connection, _executor);
            Log.Info("A new HTTP connection has been made to the client.");
            
            lock (_connections)
                _connections.Add(httpConnection);
            await httpConnection.Process();
        });
    }
}
