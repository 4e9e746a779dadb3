/*
 * Wraps one connected NamedPipeServerStream behind IPipeStream so that callers see a single
 * failure type. Reads and writes turn InvalidOperationException, and a read that returns zero
 * bytes, into IOException("Connection failed."). Impersonation runs caller code under the pipe
 * client's Windows identity. Dispose only disconnects the client and does not dispose the stream,
 * so the same stream can wait for another client.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading.Tasks;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

internal class PipeServerCommunication : IPipeStream, IDisposable
{
    private NamedPipeServerStream _stream;

    public PipeServerCommunication(NamedPipeServerStream serverStream)
    {
        _stream = serverStream;
    }

    public void Dispose()
    {
        // Failure is only logged, so Dispose never throws on an already disconnected pipe.
        try
        {
            // A pipe whose client has gone is broken, not connected, and must be disconnected too
            // before the server can wait for the next client; on a pipe already disconnected it
            // throws.
            _stream.Disconnect();
        }
        catch (InvalidOperationException e)
        {
            Log.Warn($"Disconnecting failed '{e.Message}'");
        }
    }

    public async Task WriteAsync(byte[] data, int offset, int length)
    {
        try
        {
            // InvalidOperationException here means the pipe is not connected; it is rethrown as
            // IOException like the other I/O methods.
            await _stream.WriteAsync(data, offset, length);
        }
        catch (InvalidOperationException)
        {
            throw new IOException("Connection failed.");
        }
    }

    public void Write(byte[] data, int offset, int length)
    {
        try
        {
            _stream.Write(data, offset, length);
        }
        catch (InvalidOperationException)
        {
            throw new IOException("Connection failed.");
        }
    }

    public async Task<int> ReadAsync(byte[] buffer, int offset, int length)
    {
        try
        {
            var readBytes = await _stream.ReadAsync(buffer, offset, length);
            // Zero bytes means the client closed its end; throwing stops callers from looping on
            // empty reads.
            if (readBytes == 0)
            {
                throw new IOException("Connection failed.");
            }
            return readBytes;
        }
        catch (InvalidOperationException)
        {
            throw new IOException("Connection failed.");
        }
    }

    public int Read(byte[] buffer, int offset, int length)
    {
        try
        {
            // Same rule as ReadAsync: a zero-byte read counts as a lost connection.
            var c = _stream.Read(buffer, offset, length);
            if (c == 0)
            {
                throw new IOException("Connection failed.");
            }
            return c;
        }
        catch (InvalidOperationException)
        {
            throw new IOException("Connection failed.");
        }
    }

    public void Impersonate(ImpersonateScope scope)
    {
        Log.Debug("Running impersonation on client stream");
        // RunAsClient impersonates the client only while the synchronous delegate runs.
        _stream.RunAsClient(new PipeStreamImpersonationWorker(scope.Invoke));
    }

    public async Task ImpersonateAsync(ImpersonateScopeAsync scope)
    {
        Log.Debug("Running impersonation on client stream");
        WindowsIdentity clientIdentity = null;
        try
        {
            // RunAsClient cannot keep impersonation across awaits, so only the client's identity
            // is captured here and the async scope runs later under its access token.
            _stream.RunAsClient(() => clientIdentity = WindowsIdentity.GetCurrent());
            if (clientIdentity == null)
            {
                Log.Warn("Client identity is null. Cannot run impersonated without access token.");
            }
            else
            {
                await WindowsIdentity.RunImpersonatedAsync(clientIdentity.AccessToken, new Func<Task>(scope.Invoke))
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // Disposed only after the awaited scope finishes, because the scope uses its token.
            clientIdentity?.Dispose();
        }
    }
}
