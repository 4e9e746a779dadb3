/*
 * Listens on a named pipe for interactive users and turns each accepted connection into a live
 * app. The pipe server is created unstarted so its connection handler is attached first; Start
 * begins accepting. Each connection is wrapped as a text-line message stream and given to the
 * LiveAppHandler, which also reports shutdown through OnShutdown.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

public class PipeServiceListener : IServiceListener, IPipeStreamTransceiver
{
    public PipeServiceListener(EmpowerLiveAppFactory empowerLiveAppFactory, string pipeServerName, bool quitOnConnectionLost, string debugName, string allowedUser = null)
    {
        // The lambda reads OnShutdown when it fires, so handlers added after construction are
        // still called.
        _liveAppHandler = new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost, () => OnShutdown?.Invoke(), false);

        // Only the interactive-user rule is applied; the server is not started until Start is
        // called.
        _pipeServer = new PipeServerFactory(pipeServerName, [PipeServerFactory.UserAccessRule], debugName, allowedUser).Create(start: false);
        _pipeServer.OnConnectionOpen += Listener_OnConnectionOpen;
    }

    public event PipeStreamOpenDelegate OnPipeStreamOpen;

    private readonly ICommunicationServer _pipeServer;
    private readonly LiveAppHandler _liveAppHandler;

    public event Action OnShutdown;

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// The pipe server is disposed before the live apps; killConnections is passed on to the
    /// handler.
    /// </summary>
    public void Dispose(bool killConnections)
    {
        _pipeServer.Dispose();
        _liveAppHandler.Dispose(killConnections);
    }

    public void Start()
    {
        _pipeServer.Start();
    }

    public Task<bool> PingAsync(int timeoutMilliseconds)
    {
        return _liveAppHandler.PingAsync(timeoutMilliseconds);
    }

    private void Listener_OnConnectionOpen(ICommunication octetCommunication)
    {
        // The listener works with AppConnection in form of TextMessageCommunication
        // We need to wrap the octet stream in a text stream
        TextLineStreamToMessageCommunication connection = new TextLineStreamToMessageCommunication(octetCommunication);
        // A null result means no live app owns the connection, so it is disposed here.
        if (_liveAppHandler.CreateLiveApp(connection) == null)
        {
            // If the live app wasn't created we need to dispose
            octetCommunication.Dispose();
        }
        // Raised only for pipe connections, after the live app handling above.
        if (octetCommunication is PipeCommunication pipe)
        {
            OnPipeStreamOpen?.Invoke(pipe);
        }
    }
}
