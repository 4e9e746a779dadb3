/*
 * Opens the client side of a WebSocket by sending the HTTP upgrade request and checking the
 * server's reply. It then hands over to the base connection for framing and pinging. Outgoing
 * frames are masked, since the base class is built with masking on.
 */
using System;
using System.IO;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Websocket.ByteExtensions;
using Shared.Websocket.Security;

namespace Shared.Websocket;

public class WebsocketClientConnection : WebsocketConnection
{
    /// <summary>
    /// Fixed GUID defined by the WebSocket protocol, appended to the client key when computing the
    /// expected Sec-WebSocket-Accept value.
    /// </summary>
    public const string ServerGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    public WebsocketClientConnection(ICommunication stream, string name)
        : base(stream, useMasking: true, name)
    {
    }

    public void ConnectWebsocket(Uri uri, string? acceptHeader = null)
    {
        Status = WebsocketStatus.Connecting;
        var request = WebsocketRequestHandshake.GenerateWebsocketRequestHandshake(uri, acceptHeader,
            out var secretKey);
        byte[] requestBytes = Encoding.UTF8.GetBytes(request);
        Stream.Send(requestBytes);

        byte[] response = Stream.Read(0);
        Upgrade(response, secretKey);
    }

    private void Upgrade(byte[] handshakeResponse, string secretKey)
    {
        var responseReader = new HttpResponseReader();
        // A null result means the single read did not hold a whole HTTP response, and it is
        // treated as a failure rather than read again.
        var response = responseReader.FeedData(handshakeResponse);
        if (response == null)
        {
            throw new IOException("Incomplete response");
        }

        if (!response.Code.IsSuccess)
        {
            throw response.Code.ToException(new Shared.Http.HttpResponseMessage(response.CodeText), response.Headers, response.Body ?? "");
        }

        var responseAcceptKey = response.Headers.GetString("Sec-WebSocket-Accept")!;

        string computedAccept = Convert.ToBase64String(Sha1Digest.ComputeHash(Encoding.UTF8.GetBytes(secretKey + ServerGuid)));

        if (responseAcceptKey != computedAccept)
        {
            throw new IOException("Websocket handshake error");
        }
        Log.Debug("Handshake successful!");
        StartLogic();
    }
}
