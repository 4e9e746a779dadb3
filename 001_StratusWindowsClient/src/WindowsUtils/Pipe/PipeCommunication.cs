/*
 * Turns an IPipeStream into byte-array messages for the ICommunication contract, used by client
 * and server pipes alike. Each read returns a fresh array holding exactly the bytes that arrived,
 * and a byte already consumed elsewhere can be injected so it is returned first. A read error or
 * end of stream disposes the object, which raises OnDisconnected once; PipeServer waits on that
 * event before accepting the next client. Write errors are reported as IOException without
 * disposing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft;
using Shared.Base.Stream.Interfaces;
using Shared.Extensions;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

public class PipeCommunication : ICommunication
{
    public delegate void DisconnectedDelegate();

    public bool IsDisposed { get; private set; }
    public event DisconnectedDelegate OnDisconnected;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly IPipeStream _pipeStream;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string _debugName;

    /// <summary>
    /// Holds one byte read before this object existed. The first Read or ReadAsync returns it alone
    /// and clears it; after that, reads go to the stream.
    /// </summary>
    byte? _firstReadByte;
    
    public PipeCommunication(IPipeStream pipeStream, string debugName = "pipeCommunication", byte? firstReadByte = default)
    {
        _pipeStream = pipeStream;
        _debugName = debugName;
        _firstReadByte = firstReadByte;
    }

    /// <summary>
    /// Only the first call disposes and raises OnDisconnected: a server pipe is connected to the
    /// next client once this one has disconnected.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        _pipeStream.Dispose();
        OnDisconnected?.Invoke();
    }

    public void Send(byte[] data)
    {
        try
        {
            _pipeStream.Write(data, 0, data.Length);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or IOException)
        {
            // After Dispose a failed write is expected, so it is logged only while the connection
            // is still open. Either way the caller gets a plain IOException.
            if (!IsDisposed)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection failed with reason {ex.Message}"));
            }

            throw new IOException("Connection lost.");
        }
    }

    public async Task SendAsync(byte[] data)
    {
        try
        {
            await _pipeStream.WriteAsync(data, 0, data.Length);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or IOException)
        {
            if (!IsDisposed)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection failed with reason {ex.Message}"));
            }

            throw new IOException("Connection lost.");
        }
    }

    public async Task<byte[]> ReadAsync()
    {
        if (_firstReadByte.HasValue)
        {
            var firstByte = _firstReadByte.Value;
            _firstReadByte = default;
            return new[] {firstByte};
        }

        // Each read takes at most 16384 bytes; anything longer is returned by later calls.
        var buffer = new byte[16384];
        try
        {
            var readBytes = await _pipeStream.ReadAsync(buffer, 0, buffer.Length);
            return HandleReadBytes(buffer, readBytes);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or IOException)
        {
            // A failed read disposes this object so OnDisconnected fires, unlike a failed send.
            Dispose();
            throw new IOException("Connection lost.");
        }
    }

    public byte[] Read(int extraTimeout = 0)
    {
        if (_firstReadByte.HasValue)
        {
            var firstByte = _firstReadByte.Value;
            _firstReadByte = default;
            return new[] {firstByte};
        }
        
        var buffer = new byte[16384];
        try
        {
            var readBytes = _pipeStream.Read(buffer, 0, buffer.Length);
            return HandleReadBytes(buffer, readBytes);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or IOException)
        {
            Dispose();
            throw new IOException("Connection lost.");
        }
    }

    byte[] HandleReadBytes(byte[] buffer, int readBytes)
    {
        // A zero-byte read means the other end closed the pipe. It is handled like an error, so
        // callers and OnDisconnected subscribers see a single path for disconnection.
        if (readBytes == 0)
        {
            Log.Debug(_debugName.CreateCallerLog($"octetsRead '{readBytes}' is 0."));
            Dispose();
            throw new IOException("Connection lost.");
        }

        // The copy trims the 16384-byte buffer: 5 bytes read gives a 5-element array.
        var allReadBytes = new byte[readBytes];
        Array.Copy(buffer, allReadBytes, readBytes);

        return allReadBytes;
    }

    /// <summary>
    /// The pipe is connected before this object is used, by PipeClientFactory or PipeServer, so
    /// there is nothing to do here.
    /// </summary>
    public Task ConnectAsync(string ipAddress = null) => Task.CompletedTask;

    public void Impersonate(ImpersonateScope scope)
    {
        try
        {
            _pipeStream.Impersonate(scope);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            Log.Error(_debugName.CreateCallerLog($"Unable to impersonate on pipe with reason '{ex.Message}'."));
            // Stream failures are logged and surfaced as InvalidOperationException carrying the
            // original message, so callers handle a single exception type.
            throw new InvalidOperationException(ex.Message);
        }
    }

    public async Task ImpersonateAsync(ImpersonateScopeAsync scope)
    {
        try
        {
            await _pipeStream.ImpersonateAsync(scope).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            Log.Error(_debugName.CreateCallerLog($"Unable to impersonate on pipe with reason '{ex.Message}'."));
            throw new InvalidOperationException(ex.Message, ex);
        }
    }
}
