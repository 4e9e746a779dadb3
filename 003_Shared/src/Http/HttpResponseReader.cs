/*
 * Parses an HTTP/1.1 response incrementally from byte pieces of any size. FeedData appends each
 * piece to a buffer and hands it to the step for the current state: header search, fixed-length
 * body, or chunk-size line. Each step consumes what it can and returns null until a full response
 * exists. Chunked bodies alternate between size lines and chunk data, collecting the data into a
 * body stream. When the body is complete the state returns to header search, so one reader can
 * serve successive responses.
 */
using System.Text;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http;

public class HttpResponseReader
{
    private class FirstLineInfo
    {
        public required string Version { get; init; }
        public required HttpResponseCode Code  { get; init; }
        public required string ResponseText  { get; init; }
    }

    /// <summary>
    /// Decides which step FeedData calls next; it starts in header search.
    /// </summary>
    private HttpReaderState _state = HttpReaderState.WaitingForHeader;
    /// <summary>
    /// Bytes still needed for the current fixed-length body or the current chunk.
    /// </summary>
    private int _payloadLengthToWaitFor;
    /// <summary>
    /// Header-only response from the last parsed header, with a null body; PayloadIsDone copies it
    /// together with the decoded body.
    /// </summary>
    private HttpResponse? _lastResponse;
    /// <summary>
    /// Received bytes not yet consumed; each step trims what it used through SkipBuffer.
    /// </summary>
    private readonly MemoryStream _bufferStream = new();
    private bool _payloadIsChunked;
    /// <summary>
    /// Body bytes collected so far; created when a header is parsed and dropped once the response
    /// is built.
    /// </summary>
    private MemoryStream? _memoryStream;
    /// <summary>
    /// Chunks read so far. Above zero, the next size line is preceded by the CRLF that ends the
    /// previous chunk's data.
    /// </summary>
    private int _chunkCount;

    public void CleanUp()
    {
        // Empties only the byte buffer; the state, counters and any partial body stay as they are.
        _bufferStream.SetLength(0);
    }

    public HttpResponse? FeedData(byte[] data)
    {
        // Line breaks before a status line are dropped only while waiting for a header, because
        // inside a body they are data.
        if (_state == HttpReaderState.WaitingForHeader)
            data = SkipToStart(data);

        _bufferStream.Write(data, 0, data.Length);
        // The array that held the appended bytes is zeroed after the copy.
        Array.Clear(data, 0, data.Length);

        switch (_state)
        {
            case HttpReaderState.WaitingForHeader:
                return CheckHeader();
            case HttpReaderState.WaitingForPayload:
                return CheckPayload();
            case HttpReaderState.WaitingForChunkedSize:
                return CheckChunkedSize();
        }

        return null;
    }

    private static byte[] SkipToStart(byte[] data)
    {
        // Counts leading CR and LF bytes. For CR, LF, 'H', 'T' the count is 2, so a copy from
        // index 2 is returned and the input is zeroed. Input made only of line breaks yields an
        // empty array.
        var length = 0;

        foreach (var item in data)
            if (item is (byte)'\n' or (byte)'\r')
                length += 1;
            else
                break;

        if (length == 0)
            return data;

        if (length == data.Length)
            return [];

        var chunkBytes = new byte[data.Length - length];
        Array.Copy(data, length, chunkBytes, 0, chunkBytes.Length);
        Array.Clear(data, 0, data.Length);

        return chunkBytes;
    }

    private HttpResponse? CheckChunkedSize()
    {
        // Fewer than two bytes cannot hold a size line and its CRLF, so the step waits for more
        // data.
        if (_bufferStream.Length < 2)
            return null;

        var localBuffer = _bufferStream.ToArray();
        var chunkString = Encoding.UTF8.GetString(localBuffer, 0, localBuffer.Length);
        // After a chunk, the buffer starts with that chunk's closing CRLF, so the search starts
        // past it.
        var searchStart = _chunkCount > 0 ? 2 : 0;
        var skipStart = 0;
        var newlineIndex = chunkString.IndexOf("\r\n", searchStart, StringComparison.Ordinal);

        if (newlineIndex == -1)
            return null;

        // Take the buffer "\r\n1a\r\n…". The search from 2 finds index 4, the leading CRLF sets
        // skipStart to 2 and cuts the index to 2, and hex "1a" gives 26. SkipBuffer(2+2+2) then
        // drops all six size-line bytes. For a first chunk "1a\r\n" nothing is skipped and 4 bytes
        // are dropped.
        if (chunkString.StartsWith("\r\n", StringComparison.Ordinal))
        {
            skipStart = 2;
            newlineIndex -= "\r\n".Length;
        }

        var length = int.Parse(chunkString.Substring(skipStart, newlineIndex).Trim(), System.Globalization.NumberStyles.HexNumber);

        SkipBuffer(newlineIndex + 2 + searchStart);

        // A zero-size chunk ends the body. After earlier chunks, everything left in the buffer is
        // discarded.
        if (length == 0)
        {
            if (_chunkCount > 0 && _bufferStream.Length != 0)
                SkipBuffer((int)_bufferStream.Length);

            return PayloadIsDone();
        }

        _state = HttpReaderState.WaitingForPayload;
        _payloadLengthToWaitFor = length;

        return CheckPayload();
    }

    private HttpResponse? CheckPayload()
    {
        // Waits until the buffer holds the whole body or chunk; any bytes beyond that length stay
        // buffered for the next step.
        if (_bufferStream.Length < _payloadLengthToWaitFor)
        {
            Log.Trace($"We are not done yet. {_bufferStream.Length} waiting for {_payloadLengthToWaitFor}");
            return null;
        }

        var localBuffer = _bufferStream.ToArray();
        var payloadBuffer = new byte[_payloadLengthToWaitFor];
        Array.Copy(localBuffer, payloadBuffer, _payloadLengthToWaitFor);

        _memoryStream?.Write(payloadBuffer, 0, payloadBuffer.Length);
        _memoryStream?.Flush();

        SkipBuffer(_payloadLengthToWaitFor);

        // Chunked bodies return to size-line parsing at once, so a buffer holding several chunks
        // is worked through in one call.
        if (_payloadIsChunked)
        {
            _chunkCount += 1;
            _state = HttpReaderState.WaitingForChunkedSize;
            return CheckChunkedSize();
        }

        return PayloadIsDone();
    }

    private HttpResponse? PayloadIsDone()
    {
        // Requires the header step to have run first; otherwise it throws
        // InvalidOperationException.
        if (_memoryStream == null || _lastResponse == null)
        {
            Log.Error("PayloadIsDone called before header was parsed");
            throw new InvalidOperationException("PayloadIsDone called before header was parsed");
        }

        var payloadBuffer = new byte[_memoryStream.Length];
        _memoryStream.Seek(0, SeekOrigin.Begin);
        ReadFully(_memoryStream, payloadBuffer, payloadBuffer.Length);
        // The body is decoded as UTF-8 only after all parts are joined, so a multi-byte character
        // split across chunks still decodes correctly.
        var responseString = Encoding.UTF8.GetString(payloadBuffer, 0, payloadBuffer.Length);
        var response = new HttpResponse(_lastResponse.Headers, _lastResponse.Code, _lastResponse.CodeText, responseString, _lastResponse.Version);

        _memoryStream = null;
        _payloadLengthToWaitFor = 0;
        // Back to header search. _lastResponse and _chunkCount stay until the next header replaces
        // them.
        _state = HttpReaderState.WaitingForHeader;
        return response;
    }

    private static FirstLineInfo ParseFirstLine(string firstLine)
    {
        // Splits "HTTP/1.1 200 OK" into version "HTTP/1.1", code 200 and text "OK", while
        // "HTTP/1.1 204" gives empty text. A code that is not an integer raises IOException.
        firstLine = firstLine.Trim();

        var versionIndex = firstLine.IndexOf(' ');
        var httpVersion = firstLine.Substring(0, versionIndex);
        firstLine = firstLine.Substring(versionIndex + 1).Trim();

        var responseCodeIndex = firstLine.IndexOf(' ');
        var codeString = firstLine;
        var responseText = "";

        if (responseCodeIndex != -1)
        {
            codeString = firstLine.Substring(0, responseCodeIndex);
            responseText = firstLine.Substring(responseCodeIndex).Trim();
        }

        if (!int.TryParse(codeString, out var responseCode))
            throw new IOException($"Could not parse response code '{codeString}' from string '{firstLine}'");

        return new FirstLineInfo
        {
            Version = httpVersion,
            Code = new HttpResponseCode(responseCode),
            ResponseText = responseText,
        };
    }

    private static HttpHeaderDictionary ParseDictionary(string headers)
    {
        // Lines are split on LF, and trimming removes the CR. Blank lines are skipped, and only
        // the first colon separates name from value, so "Key: a:b" gives the value "a:b". A
        // repeated name keeps its last value.
        var headerLines = headers.Split('\n');
        var dictionary = new HttpHeaderDictionary();

        foreach (var headerLine in headerLines)
        {
            var trimmed = headerLine.Trim();

            if (trimmed.Length == 0)
                continue;

            var separatorIndex = trimmed.IndexOf(':');
            var key = trimmed.Substring(0, separatorIndex).Trim();
            var value = trimmed.Substring(separatorIndex + 1).Trim();

            dictionary.Add(key, value);
        }

        return dictionary;
    }

    private static HttpResponse VerifyHeader(string headerString)
    {
        // The header text runs up to the blank line; its first line is the status line and the
        // rest are header fields.
        var index = headerString.IndexOf('\n');
        var firstLine = headerString.Substring(0, index);
        firstLine = firstLine.Trim();

        var dictionary = ParseDictionary(headerString.Substring(index + 1));

        var parsedFirstLine = ParseFirstLine(firstLine);

        var response = new HttpResponse(dictionary, parsedFirstLine.Code, parsedFirstLine.ResponseText, null,
            version: parsedFirstLine.Version);

        return response;
    }

    private void SkipBuffer(int octetLength)
    {
        // Rebuilds the buffer without its first octetLength bytes. SetLength(0) also resets the
        // position, so the remainder is written at the start.
        var localBuffer = _bufferStream.ToArray();
        _bufferStream.SetLength(0);
        _bufferStream.Write(localBuffer, octetLength, localBuffer.Length - octetLength);
    }

    private HttpResponse? CheckHeader()
    {
        var localBuffer = _bufferStream.ToArray();
        // The header ends at the first CRLF CRLF; until that arrives, nothing is consumed.
        var endOfHeaderIndex = localBuffer.AsSpan().IndexOf("\r\n\r\n"u8);

        if (endOfHeaderIndex != -1)
        {
            _memoryStream = new MemoryStream();
            var headerBuffer = new byte[endOfHeaderIndex];
            Array.Copy(localBuffer, headerBuffer, endOfHeaderIndex);

            var headerString = Encoding.UTF8.GetString(headerBuffer, 0, headerBuffer.Length);
            // The four terminator bytes are dropped along with the header, so only body bytes
            // remain in the buffer.
            SkipBuffer(endOfHeaderIndex + 4);

            _lastResponse = VerifyHeader(headerString);

            // Only HTTP/1.1 is accepted; any other version raises IOException.
            if (_lastResponse.Version != "HTTP/1.1")
                throw new IOException($"Unsupported HTTP version '{_lastResponse.Version}'.");

            _payloadIsChunked = false;

            // A 204 carries no body, whatever its headers say.
            if (_lastResponse.Code.Code == 204)
            {
                _payloadLengthToWaitFor = 0;
            }
            else
            {
                // Transfer-Encoding takes precedence over Content-Length. Only a value equal to
                // "chunked", ignoring case and surrounding spaces, turns on chunked mode.
                if (_lastResponse.Headers.Exists("Transfer-Encoding"))
                {
                    var value = _lastResponse.Headers.GetString("Transfer-Encoding")?.Trim();
                    _payloadIsChunked = value?.ToLower() == "chunked";
                    _chunkCount = 0;
                }
                else if (_lastResponse.Headers.Exists("Content-Length"))
                {
                    // An empty Content-Length fails GetInt and raises IOException.
                    if (!_lastResponse.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor))
                        throw new IOException("Invalid content length.");
                }
                else
                {
                    // With neither a length nor chunking, the body is taken as empty.
                    _payloadLengthToWaitFor = 0;
                }
            }

            // Both branches call the next step at once, so body bytes that arrived with the header
            // are handled in this same call.
            if (_payloadIsChunked)
            {
                _state = HttpReaderState.WaitingForChunkedSize;
                return CheckChunkedSize();
            }

            _state = HttpReaderState.WaitingForPayload;

            return CheckPayload();
        }

        return null;
    }

    private static void ReadFully(MemoryStream source, byte[] buffer, int count)
    {
        // Loops because Read may return fewer bytes than asked; a read of zero means the stream
        // ended early and raises IOException.
        var offset = 0;

        while (count > 0)
        {
            var read = source.Read(buffer, offset, count);

            if (read == 0)
                throw new IOException("Unexpected end of stream while reading.");

            offset += read;
            count -= read;
        }
    }
}
