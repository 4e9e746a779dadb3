using Shared.Http.Exceptions;
using Shared.Websocket;
using Shared.Websocket.Server;
using Xunit;

namespace Tests.Transport;

/// <summary>
/// The project's websocket client and server joined over a loopback socket pair: upgrade handshake,
/// masked client frames, and a long server message sent in fragments.
/// </summary>
public class WebsocketTests
{
    [Fact]
    public async Task UpgradeWithoutTheUiTokenIsRefused()
    {
        using var pair = new SocketPair();
        var server = new WebsocketServerConnection(pair.Peer, "ui");
        var client = new WebsocketClientConnection(pair.Project, "ui");

        var accepted = Task.Run(() => server.Start("secret"));
        // The token travels as a subprotocol; the client sends none, so the server must refuse.
        await Assert.ThrowsAsync<HttpForbiddenException>(() => Task.Run(() => client.ConnectWebsocket(new Uri("ws://127.0.0.1/ui"))));
        Assert.False(await accepted.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task MaskedAndLongFramesRoundTrip()
    {
        using var pair = new SocketPair();
        using var server = new WebsocketServerConnection(pair.Peer, "ui");
        using var client = new WebsocketClientConnection(pair.Project, "ui");

        var accepted = Task.Run(() => server.Start());
        client.ConnectWebsocket(new Uri("ws://127.0.0.1/ui?x=1"));
        Assert.True(await accepted.WaitAsync(TimeSpan.FromSeconds(10)));

        await client.SendMessageAsync("{\"method\":\"ping\"}");
        Assert.Equal("{\"method\":\"ping\"}", await server.ReadMessageAsync().WaitAsync(TimeSpan.FromSeconds(10)));

        // Sent as two frames, 64-bit and 16-bit extended length, the "é" split between them.
        var longText = new string('x', 65_535) + "é" + new string('y', 1000);
        await server.SendMessageAsync(longText);
        Assert.Equal(longText, await client.ReadMessageAsync().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void ClientFramesAreMaskedOnTheWire()
    {
        var frame = WebsocketFrameConstructor.ConstructFrame(WebsocketOpcode.Text, new byte[300], isFinalSegment: true, masked: true);
        var bytes = WebsocketFrameSerializer.SerializeFrame(frame);

        Assert.Equal(0x81, bytes[0]);
        Assert.Equal(0x80 | 126, bytes[1]);
        Assert.Equal(new byte[] { 0x01, 0x2C }, bytes[2..4]);
        Assert.Equal(frame.MaskingKey, bytes[4..8]);
        Assert.Equal(frame.MaskingKey, bytes[8..12]); // zeros XOR key give the key
        Assert.Equal(4 + 4 + 300, bytes.Length);
    }
}
