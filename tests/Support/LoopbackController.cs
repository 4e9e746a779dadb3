/*
 * Serves canned HTTP/1.1 answers on a free loopback port, so a test can point a client at Url and
 * later inspect Requests. The constructor starts the listener and launches AcceptAsync without
 * awaiting it. Each accepted TcpClient gets its own ServeAsync loop, which wraps the stream in TLS
 * when a certificate is given. That loop then parses requests one after another from a byte buffer
 * and answers each with the status and body from the answer function. Requests is shared between
 * those loops and the test, so every access locks it, and the getter hands out a copy.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Tests.Support;

/// <summary>
/// A minimal HTTP/1.1 controller on 127.0.0.1: answers each request with what the answer function
/// computes from its method and path (e.g. "POST /authentication/"), on kept-alive connections, and
/// records each request line with its body. Given a server certificate, it speaks https; with
/// closeAfterAnswer it closes each connection once it has answered one request.
/// </summary>
internal sealed class LoopbackController : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, and Url reads the chosen one from LocalEndpoint
    /// after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Func<string, (int Status, string Body)> _answer;
    private readonly List<(string Line, string Body)> _requests = [];
    private readonly X509Certificate2? _certificate;
    private readonly bool _closeAfterAnswer;

    public LoopbackController(Func<string, (int, string)> answer, X509Certificate2? certificate = null, bool closeAfterAnswer = false)
    {
        _answer = answer;
        _certificate = certificate;
        _closeAfterAnswer = closeAfterAnswer;
        _listener.Start();
        _ = AcceptAsync();
    }

    public Uri Url => new($"{(_certificate == null ? "http" : "https")}://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");

    public List<(string Line, string Body)> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        Stream stream = client.GetStream();
        if (_certificate != null)
        {
            var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(_certificate);
            stream = tls;
        }
        var received = new List<byte>();
        var chunk = new byte[4096];
        while (true)
        {
            // size starts at int.MaxValue so reading goes on until the head is complete and its
            // length is known. For example, a head ending at index 40 with Content-Length: 12
            // gives size 40 + 4 + 12 = 56. With no such header, FirstOrDefault gives 0 and the
            // body is empty.
            int headEnd = 0, size = int.MaxValue;
            string[] head = [];
            while (received.Count < size)
            {
                var count = await stream.ReadAsync(chunk);
                // Zero bytes means the client closed, so any partly received request is dropped
                // along with the connection.
                if (count == 0)
                    return;
                received.AddRange(chunk[..count]);
                if ((headEnd = Encoding.ASCII.GetString(received.ToArray()).IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
                    continue;
                head = Encoding.ASCII.GetString(received.ToArray(), 0, headEnd).Split("\r\n");
                // h[15..] cuts off the 15 characters of "Content-Length:", and int.Parse accepts
                // the space left in front of the number.
                size = headEnd + 4 + head.Where(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    .Select(h => int.Parse(h[15..])).FirstOrDefault();
            }

            var body = Encoding.UTF8.GetString(received.ToArray(), headEnd + 4, size - headEnd - 4);
            // Bytes past size belong to the next request on the same connection and stay in
            // received for the next pass of the outer loop.
            received.RemoveRange(0, size);

            // Only the method and the path are kept, dropping the HTTP version from the request
            // line.
            var request = string.Join(' ', head[0].Split(' ')[..2]);
            lock (_requests) _requests.Add((request, body));
            var (status, answer) = _answer(request);
            var bytes = Encoding.UTF8.GetBytes(answer);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\n\r\n"));
            await stream.WriteAsync(bytes);
            if (_closeAfterAnswer)
                return;
        }
    }

    public void Dispose() => _listener.Stop();
}
