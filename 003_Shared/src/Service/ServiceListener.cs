using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// Serves JSON-RPC on every connection the communication server accepts; each connection gets its
/// own service object from the factory and is closed when its JSON-RPC disconnects.
/// </summary>
public class ServiceListener : IDisposable
{
    private readonly IServiceServerCommunicationFactory _communicationServerFactory;
    private readonly IJsonRpcServiceOnConnectionFactory _serviceFactory;
    private readonly string? _workingDirectory;
    private readonly List<StreamJsonRpc.JsonRpc> _connections = [];
    private readonly object _lock = new();
    private ICommunicationServer? _server;

    public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory,
        IJsonRpcServiceOnConnectionFactory serviceFactory, string? workingDirectory)
    {
        _communicationServerFactory = communicationServerFactory;
        _serviceFactory = serviceFactory;
        _workingDirectory = workingDirectory;
    }

    /// <summary>
    /// The server is created unstarted, so the connection handler is attached before a client can
    /// connect.
    /// </summary>
    public void Start()
    {
        _server = _communicationServerFactory.Create(_workingDirectory, false);
        _server.OnConnectionOpen += ServeConnection;
        _server.Start();
    }

    private void ServeConnection(ICommunication communication)
    {
        Log.Debug("Service connection opened.");
        var jsonRpc = JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(communication),
            "ServiceListener", _serviceFactory.CreateService());
        lock (_lock)
        {
            _connections.Add(jsonRpc);
        }

        jsonRpc.Disconnected += (_, _) =>
        {
            Log.Debug("Service connection closed.");
            lock (_lock)
            {
                _connections.Remove(jsonRpc);
            }

            communication.Dispose();
        };
        jsonRpc.StartListening();
    }

    public void Dispose()
    {
        _server?.Dispose();
        List<StreamJsonRpc.JsonRpc> connections;
        lock (_lock)
        {
            connections = [.. _connections];
            _connections.Clear();
        }

        foreach (var connection in connections)
        {
            connection.Dispose();
        }
    }
}
