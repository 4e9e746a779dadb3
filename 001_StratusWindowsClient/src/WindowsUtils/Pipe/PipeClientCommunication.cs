/*
 * Adapts a connected NamedPipeClientStream to the IPipeStream interface, so PipeCommunication can
 * drive a client pipe the same way it drives a server pipe. Reads and writes pass straight through
 * to the stream with the caller's buffer, offset and length, and disposing releases the stream.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading.Tasks;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

public class PipeClientCommunication : IPipeStream
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly NamedPipeClientStream _clientStream;

    public PipeClientCommunication(NamedPipeClientStream clientStream)
    {
        _clientStream = clientStream;
    }

    public void Dispose()
    {
        _clientStream.Dispose();
        _clientStream.Close();
    }

    public void Write(byte[] data, int offset, int length)
    {
        _clientStream.Write(data, offset, length);
    }

    public async Task WriteAsync(byte[] data, int offset, int length)
    {
        await _clientStream.WriteAsync(data, offset, length);
    }

    public int Read(byte[] buffer, int offset, int length)
    {
        return _clientStream.Read(buffer, offset, length);
    }
    
    public async Task<int> ReadAsync(byte[] buffer, int offset, int length)
    {
        return await _clientStream.ReadAsync(buffer, offset, length);
    }

    /// <summary>
    /// Impersonation is a server-side operation on a named pipe, so both impersonate calls throw
    /// NotSupportedException. PipeCommunication does not catch this exception type, so it reaches
    /// the caller.
    /// </summary>
    public void Impersonate(ImpersonateScope scope)
    {
        throw new NotSupportedException("Client stream does not support impersonate");
    }

    public Task ImpersonateAsync(ImpersonateScopeAsync scope)
    {
        throw new NotSupportedException("Client stream does not support async impersonate");
    }
}
