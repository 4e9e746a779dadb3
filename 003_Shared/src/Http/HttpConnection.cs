/*
 * Sends one HTTP request over an ICommunication and blocks until a full response has been parsed.
 * Request builds the header bytes from the caller's headers plus length, type, keep-alive and
 * Host. It sends header and body as one buffer, then feeds each read into the shared
 * HttpResponseReader until that returns a response. A lock makes each write/read pair exclusive,
 * so concurrent callers cannot interleave on the one connection. HttpResponseCode.ToException
 * turns non-success status codes into thrown exceptions.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Ssl.Exceptions;
using HttpMethod = Shared.Http.Header.HttpMethod;

namespace Shared.Http;

public class HttpConnection : IDisposable
{
    private ICommunication _communication;
    private readonly HttpResponseReader _responseReader;
    private readonly object _requestLock;

    public HttpConnection(ICommunication communication, HttpHostname hostname)
    {
        _communication = communication;
        _responseReader = new HttpResponseReader();
        _requestLock = new object();
        Hostname = hostname;
    }

    public void Dispose()
    {
        _communication.Dispose();
    }

    public HttpHostname Hostname { get; }

    public HttpResponse Request(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] data,
        HttpHeaderDictionary dictionary, int extraTimeout = 0)
    {
        // The reader and the connection are shared, so without the lock a second request could
        // read the first one's response.
        lock (_requestLock)
        {
            if (Log.IsDebugEnabled)
                Log.Debug($"[Request: method {method}, uri {uri}, mimeType {mimeType}]");

            var headerData = GetHeaderData(method, uri, mimeType, data, dictionary);
            try
            {
                WriteBinary(data, headerData);
                // ReadResponse leaves its loop only once the response is non-null, so the
                // null-forgiving operator holds.
                return ReadResponse(extraTimeout)!;
            }
            catch (SslConnectException)
            {
                // Sizes use integer division, so 2500 bytes logs as 2 kB.
                Log.Debug($"Request failed. Header was {headerData.Length / 1000} kB, payload was {data.Length / 1000} kB.");
                throw;
            }
            catch (HttpException httpException) when (httpException.StatusCode == 400)
            {
                Log.Info($"Request rejected. Header was {headerData.Length / 1000} kB.");
                throw;
            }
        }
    }

    private byte[] GetHeaderData(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] data,
        HttpHeaderDictionary extra)
    {
        // The fixed headers are added after the caller's, so a caller-supplied Content-Length,
        // Content-Type or Connection is overwritten.
        var newDictionary = new HttpHeaderDictionary(extra);
        newDictionary.Add("Content-Length", data.Length);
        newDictionary.Add("Content-Type", mimeType.Mime);
        newDictionary.Add("Connection", "keep-alive");
        return HeaderToOctets(method, uri, newDictionary);
    }

    private byte[] HeaderToOctets(HttpMethod method, HttpUri uri, HttpHeaderDictionary dictionary)
    {
        var dict = new HttpHeaderDictionary(dictionary);
        // Host is added last and overrides any Host the caller passed.
        dict.Add("Host", Hostname.HostName);

        var accum = HttpRequestHeader.Write(method, uri, dict);

        return System.Text.Encoding.UTF8.GetBytes(accum);
    }

    private void WriteBinary(byte[] payloadData, byte[] headerData)
    {
        var total = new byte[headerData.Length + payloadData.Length];
        Array.Copy(headerData, total, headerData.Length);
        Array.Copy(payloadData, 0, total, headerData.Length, payloadData.Length);
        // Both input arrays are zeroed after copying, so the caller's payload array holds only
        // zeros once it has been sent.
        Array.Clear(payloadData, 0, payloadData.Length);
        Array.Clear(headerData, 0, headerData.Length);
        _communication.Send(total);
    }

    private HttpResponse? ReadResponse(int extraTimeout = 0)
    {
        // Clears leftover buffered bytes so that the new response is parsed from fresh reads only.
        _responseReader.CleanUp();
        var waiting = true;
        HttpResponse? response = null;

        while (waiting)
        {
            var data = _communication.Read(extraTimeout);
            response = _responseReader.FeedData(data);
            Array.Clear(data, 0, data.Length);

            if (response != null) waiting = false;
        }

        // Any code outside 101 and 200–299 becomes an exception carrying the status text, the
        // headers and the body, which is empty if null.
        if (response?.Code is { IsSuccess: false })
            throw response.Code.ToException(new HttpResponseMessage(response.CodeText), response.Headers, response.Body ?? "");

        return response;
    }
}
