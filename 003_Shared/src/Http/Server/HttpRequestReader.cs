/*
 * Assembles HTTP/1.1 requests from byte chunks that the caller passes to FeedData one after
 * another. Each chunk is appended to a growable buffer capped at 10 MiB. The current state then
 * decides the next step: look for the blank line that ends the header, or wait until the buffer
 * holds Content-Length body bytes. A parsed header is kept in _lastRequest and its bytes are
 * removed from the buffer. The finished request is returned once its body is complete, and then
 * the state goes back to waiting for a header.
 */
using System.Text;
using Shared.Debug;
using Shared.Http.Header;
using HttpMethod = Shared.Http.Header.HttpMethod;

namespace Shared.Http.Server;

public class HttpRequestReader
{
    public class FirstLineInfo
    {
        public required string Version { get; init; }
        public required string Path  { get; init; }
        
        public required HttpMethod Method  { get; init; }
    }
    /// <summary>
    /// A request, header and body together, may not buffer more than this.
    /// </summary>
    private const int MaxRequestLength = 1024 * 1024 * 10;
    /// <summary>
    /// Only the first _bufferPosition bytes hold data that has been received and not yet consumed.
    /// </summary>
    private byte[] _buffer = new byte[1024 * 100];
    private long _bufferPosition;
    private HttpRequestReaderState _state;
    /// <summary>
    /// Body length in bytes taken from Content-Length, or 0 when that header is absent.
    /// </summary>
    private int _payloadLengthToWaitFor;
    private HttpRequest? _lastRequest;

    public HttpRequestReader()
    {
        _state = HttpRequestReaderState.WaitingForHeader;
    }

    public HttpRequest? FeedData(byte[] data)
    {
        var requiredLength = _bufferPosition + data.Length;
        if (requiredLength > _buffer.Length)
        {
            if (requiredLength > MaxRequestLength)
                throw new IOException("Request exceeds the maximum buffer size.");

            // Growth doubles the buffer or jumps straight to the needed size, whichever is larger,
            // capped at the maximum. For example, with a 102400-byte buffer holding 100000 bytes,
            // a 5000-byte chunk needs 105000 bytes, so the buffer grows to 204800.
            Array.Resize(ref _buffer, (int)Math.Min(MaxRequestLength, Math.Max(requiredLength, _buffer.Length * 2L)));
        }
        
        Array.Copy(data, 0, _buffer, _bufferPosition, data.Length);
        _bufferPosition += data.Length;

        switch (_state)
        {
            case HttpRequestReaderState.WaitingForHeader:
                return CheckHeader();
            case HttpRequestReaderState.WaitingForPayload:
                return CheckPayload();
        }

        return null;
    }

    private HttpRequest? CheckPayload()
    {
        // The header bytes were already removed, so _bufferPosition counts only body bytes here.
        if (_bufferPosition < _payloadLengthToWaitFor)
        {
            Log.Debug($"We are not done yet. {_bufferPosition} waiting for {_payloadLengthToWaitFor}");
            return null;
        }

        if (_lastRequest == null)
        {
            Log.Error("CheckPayload called before header was parsed");
            throw new InvalidOperationException("CheckPayload called before header was parsed");
        }

        var payloadBuffer = new byte[_payloadLengthToWaitFor];
        Array.Copy(_buffer, payloadBuffer, _payloadLengthToWaitFor);

        // Content-Length counts bytes, so the body is cut by bytes first and only then decoded as
        // UTF-8.
        var body = Encoding.UTF8.GetString(payloadBuffer);
        var request = new HttpRequest(_lastRequest.Method, _lastRequest.Headers, _lastRequest.Path, body);
        Log.Trace(request.ToString());
        // Any bytes after the body stay buffered and are examined on the next FeedData call.
        SkipBuffer(_payloadLengthToWaitFor);

        _state = HttpRequestReaderState.WaitingForHeader;
        return request;
    }

    public static HttpMethod MethodFromString(string method)
    {
        // Upper-casing makes the match case-insensitive. Any method other than these four throws.
        method = method.ToUpper();
       
        switch (method)
        {
            case "GET":
                return HttpMethod.Get;
            case "PUT":
                return HttpMethod.Put;
            case "DELETE":
                return HttpMethod.Delete;
            case "POST":
                return HttpMethod.Post;
        }

        throw new ArgumentException("Unknown method: " + method);
    }

    private static FirstLineInfo ParseFirstLine(string firstLine)
    {
        firstLine = firstLine.Trim();

        // The request line must have at least three space-separated parts; otherwise parts[2]
        // throws IndexOutOfRangeException.
        var parts = firstLine.Split(' ');
        var httpVersion = parts[2];
        if (httpVersion != "HTTP/1.1")
            throw new ArgumentException("Invalid HTTP version: " + httpVersion);

        var path = parts[1];
        var method = MethodFromString(parts[0]);
        return new FirstLineInfo
        {
            Version = httpVersion,
            Path = path,
            Method = method
        };
    }

    private static HttpHeaderDictionary ParseDictionary(string headers)
    {
        // Lines are split on '\n' and the leftover '\r' is removed by Trim. A line without ':'
        // makes Substring throw, because IndexOf returns -1.
        var headerLines = headers.Split('\n');
        var dictionary = new HttpHeaderDictionary();

        foreach (var headerLine in headerLines)
        {
            var separatorIndex = headerLine.IndexOf(':');
            var key = headerLine.Substring(0, separatorIndex).Trim();
            var value = headerLine.Substring(separatorIndex + 1).Trim();

            dictionary.Add(key, value);
        }

        return dictionary;
    }

    private HttpRequest VerifyHeader(string headerString)
    {
        headerString = headerString.Trim();
        // At least one header line must follow the request line; with no '\n', index is -1 and
        // Substring throws.
        var index = headerString.IndexOf('\n');
        var firstLine = headerString.Substring(0, index);
        firstLine = firstLine.Trim();

        var dictionary = ParseDictionary(headerString.Substring(index + 1));

        var parsedFirstLine = ParseFirstLine(firstLine);
        var uri = new HttpUri(parsedFirstLine.Path);

        return new HttpRequest(parsedFirstLine.Method, dictionary, uri, null);
    }

    private void SkipBuffer(int octetLength)
    {
        // Shifts the unconsumed bytes to the front. For example, if position is 150 and 100 bytes
        // are skipped, bytes 100 to 149 move to 0 to 49 and position becomes 50.
        _bufferPosition -= octetLength;
        Array.Copy(_buffer, octetLength, _buffer, 0, _bufferPosition);
    }

    private HttpRequest? CheckHeader()
    {
        // Copying only the valid bytes keeps the search from matching stale data past
        // _bufferPosition.
        var localBuffer = new byte[_bufferPosition];
        Array.Copy(_buffer, localBuffer, _bufferPosition);

        var endOfHeaderIndex = localBuffer.AsSpan().IndexOf("\r\n\r\n"u8);

        if (endOfHeaderIndex != -1)
        {
            var headerBuffer = new byte[endOfHeaderIndex];
            Array.Copy(localBuffer, headerBuffer, endOfHeaderIndex);

            var headerString = Encoding.UTF8.GetString(headerBuffer, 0,
                headerBuffer.Length);
            // The extra 4 bytes also drop the CRLFCRLF terminator, so the buffer then starts at
            // the body.
            SkipBuffer(endOfHeaderIndex + 4);

            _lastRequest = VerifyHeader(headerString);

            if (_lastRequest.Headers.Exists("Content-Length"))
            {
                // A value that is not an integer, is negative, or is larger than the buffer cap is
                // rejected.
                if (!_lastRequest.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor) ||
                    _payloadLengthToWaitFor < 0 || _payloadLengthToWaitFor > MaxRequestLength)
                    throw new IOException("Invalid content length.");
            }
            else
                _payloadLengthToWaitFor = 0;

            _state = HttpRequestReaderState.WaitingForPayload;
            Log.Info("Parsed HTTP header. Waiting for payload.");

            // Checks the payload at once, so a request whose body is empty or already fully
            // buffered is returned from this same call.
            return CheckPayload();
        }

        return null;
    }
}
