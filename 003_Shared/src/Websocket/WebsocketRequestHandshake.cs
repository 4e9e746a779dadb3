/*
 * Builds the client's WebSocket upgrade request text. The Sec-WebSocket-Key is 16 random bytes in
 * base64, returned through key so the caller can check the server's accept value. The Accept
 * header is added only when one is given.
 */
using Shared.Http.Header;
using System;

namespace Shared.Websocket
{
    public static class WebsocketRequestHandshake
    {
        public static string GenerateWebsocketRequestHandshake(Uri url, string? acceptHeader, out string key)
        {
            var header = new HttpHeaderDictionary();
            header.Add("Upgrade", "websocket");
            header.Add("Host", url.Host);
            header.Add("Connection", "Upgrade");
            header.Add("Sec-WebSocket-Version", "13");
            var nonce = new byte[16];
            System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);
            key = Convert.ToBase64String(nonce);
            header.Add("Sec-WebSocket-Key", key);

            if (acceptHeader != null)
                header.Add("Accept", acceptHeader);

            // Only the path and query go on the request line; the host travels in the Host header,
            // without a port.
            var uri = new HttpUri(url.PathAndQuery);
            return HttpRequestHeader.Write(HttpMethod.Get, uri, header);
        }
    }
}
