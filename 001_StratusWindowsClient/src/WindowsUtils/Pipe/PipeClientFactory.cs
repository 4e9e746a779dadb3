/*
 * Builds a client-side text message channel over a named pipe on the local machine. Create opens
 * the pipe in both directions with asynchronous I/O, wraps it for PipeCommunication, connects
 * within the configured timeout and returns the wrapped channel. On any failure the pipe is
 * disposed and the exception is rethrown.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

public class PipeClientFactory : ITextCommunicationFactory
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string _pipeName;

    readonly int _connectTimeout;

    public PipeClientFactory(string pipeName, int connectTimeout)
    {
        _pipeName = pipeName;
        // Connect expects milliseconds, so the seconds given are scaled: 5 becomes 5000.
        _connectTimeout = connectTimeout * 1000;
    }

    public ITextMessageCommunication Create()
    {
        var pipeClient = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            var pipeCommunication =
                new PipeCommunication(new PipeClientCommunication(pipeClient), "pipeCommunication");
            pipeClient.Connect(_connectTimeout);
            return new TextLineStreamToMessageCommunication(pipeCommunication);
        }
        catch (Exception e)
        {
            Log.Debug($"Failed to create PipeClient with reason: '{e.Message}'.");
            pipeClient.Dispose();
            throw;
        }
    }
}
