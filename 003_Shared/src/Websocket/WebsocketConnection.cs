/*
 * Carries text messages over a WebSocket byte stream. Outgoing strings are UTF-8 encoded and split
 * into frames, while incoming bytes pile up in a buffer until a whole frame can be cut from its
 * front. ReadMessageAsync drives the decoding, joining text fragments and answering pings, pongs
 * and close frames as it goes, so control frames are handled only while something is reading.
 * StartLogic, called by a subclass once a handshake succeeds, starts periodic pings; Dispose stops
 * them, sends a normal close and disposes the stream.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public class WebsocketConnection : ITextMessageCommunication, IDisposable
{
    private readonly bool _masking;
    private readonly string _name;

    /// <summary>
    /// Received bytes not yet consumed. The position is kept at the end so new data appends, and
    /// ReadPayload replaces the stream with whatever follows the frame just taken.
    /// </summary>
    private MemoryStream _memoryStream;
    /// <summary>
    /// The unmasked payloads of a text message whose last fragment has not arrived yet.
    /// </summary>
    private readonly MemoryStream _textFragments = new();
    private WebsocketConnectionLogicUpdater? _updater;
    private bool _running;
    protected readonly ICommunication Stream;
    /// <summary>
    /// Updated when a complete frame is taken from the buffer, and on construction and in
    /// StartLogic; SendMessage refuses to send once it is 15 seconds old.
    /// </summary>
    private DateTime _timeSinceLastPacketReceive;
    private const float WebsocketReceiveTimeout = 15f; // seconds

    public WebsocketConnection(ICommunication stream, bool useMasking, string name)
    {
        _masking = useMasking;
        _name = name;
        _memoryStream = new MemoryStream();
        _running = true;
        Stream = stream;
        _timeSinceLastPacketReceive = DateTime.UtcNow;

        Status = WebsocketStatus.Closed;
    }

    private double TimeSinceLastPacketReceive => (DateTime.UtcNow - _timeSinceLastPacketReceive).TotalSeconds;

    protected WebsocketStatus Status { get; set; }

    private void HandlePing(WebsocketFrame? frame)
    {
        Log.Trace("Received ping message " + _name);
        WebsocketConnectionTransmit.SendPongMessage(Stream, frame!.Payload!, _masking);
    }

    private static void HandlePong()
    {
        Log.Trace("Received Pong message");
    }

    private void HandleClose(WebsocketFrame frame)
    {
        ushort? reason = 0;
        if (frame.PayloadLength >= 2)
        {
            reason = frame.Payload?.Data.ToUInt16(ByteOrder.BigEndian);
        }

        Log.Trace($"Received close message:{reason}");
        Status = WebsocketStatus.Closed;
        // Throwing ends ReadMessageAsync with an IOException, so the caller learns of the close
        // through its read.
        throw new IOException("Connection closed by peer.");
    }

    private void Close(ushort reason)
    {
        Log.Trace("Send close message");
        WebsocketConnectionTransmit.SendCloseMessage(Stream, reason, _masking);
    }

    #region Message decoding

    private static byte[]? UnmaskTextIfNeeded(WebsocketFrame frame)
    {
        byte[]? octets = frame.Payload?.Data;

        var result = octets;
        if (frame.IsMasked)
        {
            var unmaskedPayload = new byte[octets?.Length ?? 0];
            WebsocketMasking.UnmaskPayload(octets ?? [], 0, octets?.Length, unmaskedPayload, 0, frame.MaskingKey ?? []);
            result = unmaskedPayload;
        }

        return result;
    }

    private bool IsCompleteFrameAndPayloadReceived(out WebsocketFrame? outFrame)
    {
        outFrame = null;
        if (_memoryStream.Length < 2)
        {
            return false;
        }

        // Only the first two header bytes are needed to learn how long the whole header is.
        byte[] chunk = new byte[2];
        _memoryStream.Seek(0, SeekOrigin.Begin);
        _memoryStream.ReadExactly(chunk, 0, chunk.Length);
        _memoryStream.Seek(0, SeekOrigin.End);

        var frame = WebsocketFrameParser.Parse(chunk);
        // Example: a masked frame with length byte 126 needs 2 + 2 + 4 = 8 header bytes before its
        // length and key can be read.
        if (_memoryStream.Length < 2 + frame.ExtraHeaderOctetSize)
        {
            return false;
        }

        int extendedChunkSize = 2 + frame.ExtraHeaderOctetSize;
        byte[] extendedChunk = new byte[extendedChunkSize];

        _memoryStream.Seek(0L, SeekOrigin.Begin);
        _memoryStream.Read(extendedChunk!, 0, extendedChunkSize);
        _memoryStream.Seek(0L, SeekOrigin.End);

        WebsocketFrameParser.ParseExtended(ref frame, extendedChunk);

        // The payload size is capped so that offset plus length still fits in an array and in the
        // int casts that follow.
        if (frame.PayloadLength > (ulong)(Array.MaxLength - frame.PayloadOffset))
        {
            throw new IOException("Websocket frame payload too large");
        }

        // Returns false until the full payload is buffered; bytes of following frames may already
        // sit after it.
        if (_memoryStream.Length - frame.PayloadOffset < (int)frame.PayloadLength)
        {
            return false;
        }

        outFrame = frame;
        return true;
    }

    private static string OctetsToText(WebsocketFrame frame)
    {
        byte[]? octets = UnmaskTextIfNeeded(frame);
        return octets == null ? string.Empty : Encoding.UTF8.GetString(octets, 0, octets.Length);
    }

    /// <summary>
    /// Joins a text message sent in fragments: a Text frame without FIN, Continuation frames,
    /// the last one with FIN. The bytes are joined before decoding, as a character may be split.
    /// </summary>
    private string? JoinTextFragment(WebsocketFrame frame)
    {
        if (frame.IsFin && _textFragments.Length == 0)
        {
            return OctetsToText(frame);
        }

        // Fragments are unmasked one by one, because each frame carries its own masking key.
        _textFragments.Write(UnmaskTextIfNeeded(frame) ?? []);
        if (!frame.IsFin)
        {
            return null;
        }

        // Example: a two-byte UTF-8 character split across two frames decodes correctly only from
        // the joined bytes.
        var text = Encoding.UTF8.GetString(_textFragments.GetBuffer(), 0, (int)_textFragments.Length);
        _textFragments.SetLength(0);
        return text;
    }

    private string? ReturnTextIfComplete()
    {
        // Loops because one read can hold several frames. Control frames are handled and skipped
        // until a complete text message turns up or the buffer runs short.
        while (IsCompleteFrameAndPayloadReceived(out var frame) && frame != null)
        {
            _timeSinceLastPacketReceive = DateTime.UtcNow;
            byte[] payloadBytes = ReadPayload(frame);
            frame.Payload = new WebsocketPayload(payloadBytes);

            if (frame.Opcode is WebsocketOpcode.Text or WebsocketOpcode.Continuation)
            {
                var text = JoinTextFragment(frame);
                if (text != null)
                {
                    return text;
                }

                continue;
            }
            HandleNonTextOpcode(frame);
        }
        return null;
    }
    
    private byte[] ReadPayload(WebsocketFrame frame)
    {
        // Example: 20 buffered bytes with offset 2 and length 10 give payloadEnd 12 and 8 leftover
        // bytes, which become the start of the new buffer.
        int payloadEnd = (int)frame.PayloadLength + frame.PayloadOffset;
        byte[] payload = new byte[frame.PayloadLength];
        var leftover = new byte[_memoryStream.Length - payloadEnd];
        _memoryStream.Seek(frame.PayloadOffset, SeekOrigin.Begin);
        _memoryStream.Read(payload, 0, payload.Length);
        _memoryStream.Read(leftover, 0, leftover.Length);
        // A fresh stream holds only the leftover, so the next frame begins at position 0 as
        // IsCompleteFrameAndPayloadReceived expects.
        _memoryStream = new MemoryStream();
        _memoryStream.Write(leftover, 0, leftover.Length);
        _memoryStream.Flush();

        return payload;
    }

    private void HandleNonTextOpcode(WebsocketFrame? frame)
    {
        switch (frame!.Opcode)
        {
            case WebsocketOpcode.Ping:
                HandlePing(frame);
                break;
            case WebsocketOpcode.Pong:
                HandlePong();
                break;
            case WebsocketOpcode.Close:
                HandleClose(frame);
                break;
            default:
                // Binary frames are not handled here.
                throw new NotImplementedException($"Can not handle opcode:{frame.Opcode}");
        }
    }

    #endregion

    #region Message encoding / decoding

    public void SendMessage(string message)
    {
        // Throws once no frame has been taken from the input for 15 seconds; incoming frames only
        // count while ReadMessageAsync is consuming them.
        if (TimeSinceLastPacketReceive >= WebsocketReceiveTimeout)
        {
            throw new IOException("Timed out");
        }

        if (Log.IsDumpEnabled)
        {
            Log.Dump($"-> '{message}'");
        }

        byte[] dataBytes = Encoding.UTF8.GetBytes(message);
        WebsocketConnectionTransmit.SendWebsocketData(Stream, false, dataBytes, _masking);
    }

    public async Task SendMessageAsync(string message)
    {
        if (TimeSinceLastPacketReceive >= WebsocketReceiveTimeout)
        {
            throw new IOException("Timed out");
        }
        
        if (Log.IsDumpEnabled)
        {
            Log.Dump($"-> '{message}'");
        }
        
        byte[] dataBytes = Encoding.UTF8.GetBytes(message);
        await WebsocketConnectionTransmit.SendWebsocketDataAsync(Stream, isBinary: false, octets: dataBytes, masked: _masking).ConfigureAwait(false);
    }

    public async Task<string?> ReadMessageAsync()
    {
        while (_running)
        {
            // Buffered data is parsed before reading, because an earlier read may already hold the
            // next message.
            string? parsed = ReturnTextIfComplete();
            if (parsed != null)
            {
                return parsed;
            }

            byte[] buffer = await Stream.ReadAsync();

            await _memoryStream.WriteAsync(buffer, 0, buffer.Length);
            await _memoryStream.FlushAsync();
        }

        // Reached once Dispose has cleared _running.
        return null;
    }
    
    #endregion

    public void Dispose()
    {
        Status = WebsocketStatus.Closed;
        // Pinging stops before the close frame goes out, and the close is sent before the stream
        // is disposed. A failed send is ignored so that disposal still finishes.
        _updater?.Dispose();
        _running = false;
        try
        {
            Close(1000);
        }
        catch (IOException)
        {
            // ignore
        }
        Stream.Dispose();
    }

    protected void StartLogic()
    {
        _timeSinceLastPacketReceive = DateTime.UtcNow;
        Status = WebsocketStatus.Open;
        var websocketLogic = new WebsocketConnectionLogic(Stream, _masking);
        _updater = new WebsocketConnectionLogicUpdater(websocketLogic);
        _updater.Run();
    }
}
