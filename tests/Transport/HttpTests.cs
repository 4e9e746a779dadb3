/*
 * These tests drive the project's HTTP client, server and readers with raw bytes over a
 * SocketPair, where Project is the side the project's code uses and Peer is the side the test
 * plays. Requests and responses are sent in two pieces with a short pause between them, which
 * checks that the readers join data that arrives split across reads. The last test feeds oversized
 * input straight to a request reader and expects it to throw.
 */
using System.Text;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;
using Xunit;
using HttpMethod = Shared.Http.Header.HttpMethod;

namespace Tests.Transport;

/// <summary>
/// The hand-written HTTP/1.1 client and server over a loopback socket pair; the test plays the
/// other side with raw bytes.
/// </summary>
public class HttpTests
{
    [Fact]
    public async Task RequestIsWrittenAndChunkedResponseIsJoined()
    {
        using var pair = new SocketPair();
        using var connection = new HttpConnection(pair.Project, new HttpHostname("controller.test"));
        var headers = new HttpHeaderDictionary();
        headers.Add("Authorization", "Bearer t");

        // Request blocks until a response comes, so it runs on a worker while the test reads the
        // request and answers it.
        var request = Task.Run(() => connection.Request(HttpMethod.Post, new HttpUri("/authentication/"),
            new HttpMimeType("application/json"), Encoding.UTF8.GetBytes("{\"a\":1}"), headers));

        var sent = Encoding.UTF8.GetString(pair.Peer.Read());
        Assert.StartsWith("POST /authentication/ HTTP/1.1\r\n", sent);
        Assert.Contains("Host: controller.test\r\n", sent);
        Assert.Contains("Authorization: Bearer t\r\n", sent);
        // 7 is the UTF-8 byte count of {"a":1}.
        Assert.Contains("Content-Length: 7\r\n", sent);
        Assert.EndsWith("\r\n\r\n{\"a\":1}", sent);

        // The first chunk's four bytes arrive without their closing CRLF, the second chunk (five
        // bytes) and the final zero chunk come later, and the non-ASCII header value must not
        // break parsing.
        pair.Peer.Send(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nX-Region: Zürich\r\nTransfer-Encoding: chunked\r\n\r\n4\r\n{\"ok"));
        await Task.Delay(50);
        pair.Peer.Send(Encoding.UTF8.GetBytes("\r\n5\r\n\":1}\n\r\n0\r\n\r\n"));

        var response = await request.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(200, response.Code.Code);
        Assert.Equal("{\"ok\":1}\n", response.Body);
    }

    private sealed class EchoExecutor : IHttpExecutor
    {
        public Task<HttpResponse> Execute(HttpRequest request)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", "text/plain");
            // The echo puts method, path, header and body into one string, so a single assertion
            // checks every parsed part.
            var text = $"{MethodConverter.MethodToString(request.Method)} {request.Path.Uri} {request.Headers.GetString("X-Test")} {request.Body}";
            return Task.FromResult(new HttpResponse(headers, new HttpResponseCode(200), "OK", text));
        }
    }

    [Fact]
    public async Task ServerReadsSizedRequestAndAnswersIt()
    {
        using var pair = new SocketPair();
        var server = new HttpServerConnection(pair.Project, new EchoExecutor());
        _ = Task.Run(server.Process);

        // Content-Length is 9 but only "SAML" (4 bytes) is sent here; the 5 bytes of "Resp="
        // complete the body.
        pair.Peer.Send(Encoding.UTF8.GetBytes("PUT /saml HTTP/1.1\r\nX-Test: grüß\r\nContent-Length: 9\r\n\r\nSAML"));
        await Task.Delay(50);
        pair.Peer.Send(Encoding.UTF8.GetBytes("Resp="));

        var reader = new HttpResponseReader();
        HttpResponse? response = null;
        // FeedData returns null until a whole response has been read.
        while (response == null)
            response = reader.FeedData(await pair.Peer.ReadAsync().WaitAsync(TimeSpan.FromSeconds(10)));

        server.Dispose();
        Assert.Equal(200, response.Code.Code);
        Assert.Equal("PUT /saml grüß SAMLResp=", response.Body);
    }

    [Fact]
    public void RequestOverTheSizeLimitIsRefused()
    {
        // A header that never ends, and one that declares a body of a gigabyte.
        Assert.Throws<IOException>(() => new HttpRequestReader().FeedData(new byte[11 * 1024 * 1024]));
        Assert.Throws<IOException>(() => new HttpRequestReader().FeedData(
            Encoding.ASCII.GetBytes("POST /saml HTTP/1.1\r\nContent-Length: 1073741824\r\n\r\n")));
    }
}
