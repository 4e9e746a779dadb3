/*
 * Serializes an HttpResponse into a status line, headers with a computed Content-Length, a blank
 * line and the body. It sends the result as one UTF-8 buffer.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http.Server;

public static class HttpResponseWriter
{
    public static void WriteResponse(ICommunication stream, HttpResponse? response)
    {
        if (response == null)
            return;

        // The status line always says HTTP/1.1, whatever the response's Version holds.
        var accum = $"HTTP/1.1 {response.Code.Code} {response.CodeText}\n";

        var dict = new HttpHeaderDictionary(response.Headers);

        // The length counts UTF-8 bytes, not characters, so "é" counts as 2. It replaces any
        // Content-Length already present.
        var payloadLength = Encoding.UTF8.GetByteCount(response.Body ?? "");
        dict.Add("Content-Length", payloadLength);

        accum += HttpHeaderDictionarySerializer.Serialize(dict);
        accum += "\r\n\r\n";
        accum += response.Body;

        Log.Trace("-> " + accum);

        stream.Send(Encoding.UTF8.GetBytes(accum));
    }
}
