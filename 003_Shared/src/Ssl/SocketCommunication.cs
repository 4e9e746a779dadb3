/*
 * Wraps one TCP socket for blocking and async byte transfer, either adopting a socket it is given
 * or creating an IPv4 TCP socket for a URL and connecting it within a timeout. Every send and read
 * first checks that the socket is connected. A socket error, a short write or a zero-byte read
 * goes through ConnectionLost, which disposes the socket and returns an IOException. After such a
 * failure `_socket` is null, so every later call fails in CheckConnected and the instance cannot
 * be reused. Each read returns whatever one receive delivered, at most 16384 bytes.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Ssl;

public class SocketCommunication : ICommunication, IDisposable
{
    /// <summary>
    /// Upper limit on the bytes one Read or ReadAsync call can return.
    /// </summary>
    private const int BufferSize = 16384;
    private readonly string _debugName;
    private readonly Uri? _url;
    private readonly int _timeout;

    private Socket? _socket;

    public SocketCommunication(Socket socket, string debugName)
    {
        _socket = socket;
        _debugName = debugName;
    }

    public SocketCommunication(Socket socket, int? timeout, string debugName) : this(socket, debugName)
    {
        // `timeout` is in seconds. When it is null the product is null and 10 000 ms is used; a
        // value of 5 gives 5 000 ms.
        _timeout = timeout * 1000 ?? 10 * 1000;
    }

    public SocketCommunication(Uri url, int? timeout, string debugName)
    {
        _url = url;
        _timeout = timeout * 1000 ?? 10 * 1000;
        // SendTimeout applies to the blocking Send; the connect timeout is enforced separately in
        // Connect.
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        {
            SendTimeout = _timeout
        };
        _debugName = debugName;
    }

    /// <summary>
    /// Completes synchronously. `ipAddress` replaces only the host, while the port still comes from
    /// the URL. A socket-based instance has no URL, so nothing happens.
    /// </summary>
    public Task ConnectAsync(string? ipAddress = null)
    {
        if (_url != null)
        {
            Connect(new DnsEndPoint(ipAddress ?? _url.Host, _url.Port));
        }
        return Task.CompletedTask;
    }

    public void Connect(EndPoint endPoint)
    {
        if (_socket == null) throw new IOException("No socket?");

        if (_socket.Connected) throw new InvalidOperationException("There is already existing handle.");

        IAsyncResult socketAsync;
        // A DnsEndPoint is connected by host name so the name is resolved inside BeginConnect.
        if (endPoint is DnsEndPoint dnsEndPoint)
            socketAsync = _socket.BeginConnect(dnsEndPoint.Host, dnsEndPoint.Port, null, null);
        else socketAsync = _socket.BeginConnect(endPoint, null, null);

        // Waits at most `_timeout` ms; false means the connect attempt had not finished by then.
        var isConnectionSuccessful = socketAsync.AsyncWaitHandle.WaitOne(_timeout);

        try
        {
            // A connect that has not finished within the timeout is aborted by closing the socket;
            // EndConnect failures are logged and reported as a failed connect.
            if (isConnectionSuccessful) _socket.EndConnect(socketAsync);
            else _socket.Close();
        }
        catch (SocketException ex)
        {
            Log.Debug($"Connect [{_debugName}] Exception: {ex.Message}");
            throw new IOException("Connection failed.", ex);
        }

        // Reached after a timed-out attempt has closed the socket, so the caller gets an
        // IOException rather than a half-open socket.
        if (!isConnectionSuccessful)
        {
            Log.Debug($"Connect [{_debugName}]: Connection failed.");
            throw new IOException("Connection failed.");
        }
    }

    public void Dispose()
    {
        if (_socket != null)
        {
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
                _socket.Close();
            }
            catch
            {
                // ignore
            }

            _socket = null;
        }
    }

    private void CheckConnected()
    {
        if (_socket == null || !_socket.Connected)
            throw new IOException("Socket is not connected.");
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write `throw ConnectionLost(...)`.
    /// Disposing first makes every later call fail fast in CheckConnected.
    /// </summary>
    private IOException ConnectionLost(string message)
    {
        Dispose();
        Log.Debug($"Send [{_debugName}]: Connection died. {message}");
        return new IOException("Connection lost.");
    }

    public async Task SendAsync(byte[] data)
    {
        CheckConnected();
        try
        {
            // A socket disposed after CheckConnected yields null here, which fails the length
            // check below.
            var octetsWritten = _socket != null ? await _socket.SendAsync(new ArraySegment<byte>(data), SocketFlags.None) : (int?)null;

            // A partial write counts as a lost connection; for example, 100 of 120 bytes written
            // disposes the socket.
            if (octetsWritten != data.Length)
                throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
        }
        catch (SocketException ex)
        {
            throw ConnectionLost(ex.Message);
        }
    }

    public void Send(byte[] data)
    {
        CheckConnected();
        try
        {
            var octetsWritten = _socket?.Send(data);
            if (octetsWritten != data.Length)
                throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
        }
        catch (SocketException ex)
        {
            throw ConnectionLost(ex.Message);
        }
    }

    public async Task<byte[]> ReadAsync()
    {
        CheckConnected();
        try
        {
            var bufferSegment = new ArraySegment<byte>(new byte[BufferSize]);

            var octetsRead = 0;
            if (_socket != null)
            {
                octetsRead = await _socket.ReceiveAsync(bufferSegment, SocketFlags.None);
            }

            // A receive of zero bytes means the peer has closed the connection.
            if (octetsRead == 0)
                throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");

            // Copies only the received bytes, so 300 bytes read gives a 300-byte array, not a
            // 16384-byte one.
            return bufferSegment.Slice(0, octetsRead).ToArray();
        }
        catch (SocketException ex)
        {
            throw ConnectionLost(ex.Message);
        }
    }

    public byte[] Read(int extraTimeout = 0)
    {
        CheckConnected();
        var bufferSegment = new ArraySegment<byte>(new byte[BufferSize]);
        try
        {
            // Blocking receive; the result is null if the socket was disposed after the check.
            var octetsRead = _socket?.Receive(bufferSegment);
            if (octetsRead == null || octetsRead == 0)
                throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");

            var data = bufferSegment.Slice(0, octetsRead.Value);
            return data.ToArray();
        }
        catch (SocketException ex)
        {
            throw ConnectionLost(ex.Message);
        }
    }
}
