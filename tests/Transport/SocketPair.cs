using System.Net;
using System.Net.Sockets;
using Shared.Ssl;

namespace Tests.Transport;

/// <summary>
/// Two connected loopback sockets, each wrapped in the project's SocketCommunication: one end for
/// the project, one for the test playing the other party.
/// </summary>
internal sealed class SocketPair : IDisposable
{
    public SocketPair()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        client.Connect((IPEndPoint)listener.LocalEndpoint);
        var server = listener.AcceptSocket();
        Project = new SocketCommunication(client, 5, "project");
        Peer = new SocketCommunication(server, 5, "peer");
    }

    public SocketCommunication Project { get; }
    public SocketCommunication Peer { get; }

    public void Dispose()
    {
        Project.Dispose();
        Peer.Dispose();
    }
}
