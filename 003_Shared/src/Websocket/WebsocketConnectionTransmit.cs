/*
 * Builds and sends WebSocket frames over an ICommunication stream. Control frames (ping, pong and
 * close) go out as single final frames, given a fresh masking key when asked. BuildFrames cuts
 * data into frames of at most 64 KiB, which are serialized and sent in order, either synchronously
 * or awaiting each send.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public static class WebsocketConnectionTransmit
{
    private static void SetMask(WebsocketFrame frame)
    {
        frame.IsMasked = true;
        frame.MaskingKey = WebsocketHelper.CreateMaskingKey();
    }

    public static void SendPingMessage(ICommunication stream, bool mask)
    {
        Log.Trace("SendPingMessage");
        var frame = new WebsocketFrame
        {
            Opcode = WebsocketOpcode.Ping,
            IsFin = true
        };

        if (mask)
        {
            SetMask(frame);
        }

        SendWebsocketFrame(stream, frame);
    }

    /// <summary>
    /// The pong echoes the ping's payload object as given.
    /// </summary>
    public static void SendPongMessage(ICommunication stream, WebsocketPayload pingData, bool mask)
    {
        var frame = new WebsocketFrame
        {
            Opcode = WebsocketOpcode.Pong,
            Payload = pingData,
            IsFin = true
        };

        if (mask)
        {
            SetMask(frame);
        }

        SendWebsocketFrame(stream, frame);
    }

    public static void SendCloseMessage(ICommunication stream, ushort reason, bool mask)
    {
        var frame = new WebsocketFrame
        {
            Opcode = WebsocketOpcode.Close,
            IsFin = true,
            Payload = new WebsocketPayload(reason.ToByteArray(ByteOrder.BigEndian))
        };

        if (mask)
        {
            SetMask(frame);
        }

        SendWebsocketFrame(stream, frame);
    }
    
    public static async Task SendWebsocketDataAsync(ICommunication stream, bool isBinary, byte[] octets, bool masked)
    {
        foreach (byte[] responseFrame in BuildFrames(isBinary, octets, masked))
        {
            // Each frame's send is awaited before the next frame is built, keeping the frames in
            // order.
            await stream.SendAsync(responseFrame);
        }
    }

    public static void SendWebsocketData(ICommunication stream, bool isBinary, byte[] octets, bool masked)
    {
        foreach (byte[] responseFrame in BuildFrames(isBinary, octets, masked))
        {
            stream.Send(responseFrame);
        }
    }

    private static void SendWebsocketFrame(ICommunication stream, WebsocketFrame frame)
    {
        byte[] frameBytes = WebsocketFrameSerializer.SerializeFrame(frame);
        stream.Send(frameBytes);
    }

    /// <summary>
    /// Largest payload per data frame; longer data is split across Continuation frames.
    /// </summary>
    private const int MaxFrameSize = 65_536;
    private static IEnumerable<byte[]> BuildFrames(bool isBinary, byte[] octets, bool masked)
    {
        var opcode = isBinary ? WebsocketOpcode.Binary : WebsocketOpcode.Text;

        int originalLength = octets.Length;
        int remaining = originalLength;
        int offset = 0;

        // An empty array gives no frames, so nothing is sent for an empty message.
        while (remaining > 0)
        {
            // Calculate how much we can put into this frame
            int chunkLength = Math.Min(remaining, MaxFrameSize);
            remaining -= chunkLength;

            var chunk = new byte[chunkLength];
            Array.Copy(octets, offset, chunk, 0, chunkLength);

            // Example: 150,000 bytes become frames of 65,536, 65,536 and 18,928 bytes. Only the
            // last has FIN set, and only the first is Text or Binary.
            var frame = WebsocketFrameConstructor.ConstructFrame(
                opcode,
                chunk,
                isFinalSegment: (remaining == 0),
                masked);

            // Move offset forward by how many bytes we just put in a frame
            offset += chunkLength;

            // After the *first* frame, subsequent frames must be continuation frames
            opcode = WebsocketOpcode.Continuation;

            // Serialize and yield
            byte[] responseFrame = WebsocketFrameSerializer.SerializeFrame(frame);
            // Frames are yielded lazily, so each one is built only when the sender asks for the
            // next.
            yield return responseFrame;
        }
    }
}
