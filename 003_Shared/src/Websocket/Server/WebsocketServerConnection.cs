/*
 * Accepts the server side of a WebSocket upgrade over an ICommunication stream. Start reads until
 * a whole HTTP request has been parsed and records its X-Forwarded-For header. It then checks the
 * optional UI token, which travels as a Sec-WebSocket-Protocol entry. A failed check gets a 403
 * reply and Start returns false. On success, the 101 handshake is written and the base class's
 * StartLogic begins frame handling. Start must therefore finish before any frame is exchanged.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Websocket.Security;
using System;
using System.Linq;
using System.Text;

namespace Shared.Websocket.Server
{
    public class WebsocketServerConnection :
        WebsocketConnection
    {
        /// <summary>
        /// The token is appended to this prefix to form the one subprotocol that authorizes a
        /// client.
        /// </summary>
        const string UiProtocolPrefix = "evsatix-ui.";

        public WebsocketServerConnection(ICommunication stream, string name) : base(stream, false, name + " Server")
        {
        }

        public bool Start(string? uiAuthToken = null)
        {
            var requestReader = new HttpRequestReader();
            HttpRequest? request;
            // Each Read blocks for more bytes, and the reader keeps partial data until a full
            // request can be returned.
            do
            {
                byte[] bytes = Stream.Read();
                request = requestReader.FeedData(bytes);
            } while (request == null);

            // Recorded before authorization, so it is set even when the request is then rejected.
            XForwardedFor = request.Headers.GetString("X-Forwarded-For");

            (bool isAuthorized, string? selectedWsProtocol) = IsAuthorized(request, uiAuthToken);
            if (!isAuthorized)
            {
                SendRejectResponse();
                return false;
            }

            // The 101 reply is written before StartLogic so the client sees the upgrade before any
            // frame.
            SendHandshakeResponse(request, selectedWsProtocol);
            StartLogic();
            return true;
        }

        public string XForwardedFor { get; private set; }

        /// <summary>
        /// With no token configured, every request is accepted and no subprotocol is echoed.
        /// Otherwise the client must offer "evsatix-ui." plus the token as one of its
        /// comma-separated subprotocols. Entries are trimmed and matched exactly and
        /// case-sensitively.
        /// </summary>
        static (bool isAuthorized, string? selectedWsProtocol) IsAuthorized(HttpRequest request, string? uiAuthToken)
        {
            if (string.IsNullOrEmpty(uiAuthToken))
            {
                return (true, null);
            }

            var protocolHeader = request.Headers.GetString("Sec-WebSocket-Protocol");
            if (string.IsNullOrWhiteSpace(protocolHeader))
            {
                Log.Warn("WebSocket auth failed: missing protocol header.");
                return (false, null);
            }

            // With token "abc", a header "chat, evsatix-ui.abc" splits into "chat" and
            // "evsatix-ui.abc". The second entry matches, and that exact value is echoed back.
            string expectedProtocol = UiProtocolPrefix + uiAuthToken;
            var requestedProtocols = protocolHeader.Split([','], StringSplitOptions.RemoveEmptyEntries)
                .Select(protocol => protocol.Trim());
            if (requestedProtocols.Contains(expectedProtocol, StringComparer.Ordinal))
                return (true, expectedProtocol);

            Log.Warn("WebSocket auth failed: invalid protocol token.");
            return (false, null);
        }

        void SendHandshakeResponse(HttpRequest request, string? selectedProtocol)
        {
            // The accept value is the client key joined to the fixed WebSocket GUID, SHA-1 hashed
            // and then base64 encoded. Clients check it against the key they sent.
            var key = request.Headers.GetString("Sec-WebSocket-Key") + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var hashBytes = Sha1Digest.ComputeHash(keyBytes);
            var acceptKey = Convert.ToBase64String(hashBytes);

            var headers = new HttpHeaderDictionary();
            headers.Add("Connection", "Upgrade");
            headers.Add("Upgrade", "websocket");
            headers.Add("Sec-WebSocket-Accept", acceptKey);
            // A subprotocol is echoed only when a token matched. In token-less mode the header is
            // left out.
            if (!string.IsNullOrWhiteSpace(selectedProtocol))
                headers.Add("Sec-WebSocket-Protocol", selectedProtocol!);

            var response = new HttpResponse(
                headers,
                new HttpResponseCode(101),
                "Switching Protocols\r", "",
                "HTTP/1.1");

            HttpResponseWriter.WriteResponse(Stream, response);
        }

        /// <summary>
        /// Answers 403 with Connection close. Start then returns false without calling StartLogic.
        /// </summary>
        void SendRejectResponse()
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Connection", "close");
            var response = new HttpResponse(
                headers,
                new HttpResponseCode(403),
                "Forbidden\r",
                "",
                "HTTP/1.1");
            HttpResponseWriter.WriteResponse(Stream, response);
        }
    }
}
