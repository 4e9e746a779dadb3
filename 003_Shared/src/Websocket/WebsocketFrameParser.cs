/*
 * Decodes a WebSocket frame header in two steps. Parse reads the fixed first two bytes (flags,
 * opcode, mask bit and the 7-bit length code) and works out how many more header bytes follow.
 * ParseExtended, given the whole header, reads the extended length and masking key and moves
 * PayloadOffset past them.
 */
using System;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public static class WebsocketFrameParser
{
    public static WebsocketFrame Parse(byte[] data)
    {
        var create = new WebsocketFrame
        {
            PayloadOffset = 2, // The minimal offset
            IsFin = (data[0] & 0b10000000) == 0b10000000,
            IsRsv1 = (data[0] & 0b01000000) == 0b01000000,
            IsRsv2 = (data[0] & 0b00100000) == 0b00100000,
            IsRsv3 = (data[0] & 0b00010000) == 0b00010000,
            Opcode = (WebsocketOpcode)(data[0] & 0b00001111),
            IsMasked = (data[1] & 0b10000000) == 0b10000000,
        };

        byte lengthHeader = (byte)(data[1] & 0b01111111);
        create.PayloadLengthHeaderExtraOctetCount =
            lengthHeader < 126 ? 0 : lengthHeader < 127 ? 2 : 8;
        create.ExtraHeaderOctetSize = create.PayloadLengthHeaderExtraOctetCount + (create.IsMasked ? 4 : 0);
        // Provisional; ParseExtended replaces it when an extended length follows.
        create.PayloadLength = lengthHeader;

        return create;
    }

    public static void ParseExtended(ref WebsocketFrame frame, byte[] data)
    {
        if (frame.PayloadLengthHeaderExtraOctetCount > 0)
        {
            var lengthExtraOctets = new byte[frame.PayloadLengthHeaderExtraOctetCount];
            int offset = frame.PayloadOffset;
            Buffer.BlockCopy(data, offset, lengthExtraOctets, 0, frame.PayloadLengthHeaderExtraOctetCount);

            frame.PayloadOffset += frame.PayloadLengthHeaderExtraOctetCount;
            frame.PayloadLength = frame.PayloadLengthHeaderExtraOctetCount == 2
                ? lengthExtraOctets.ToUInt16(ByteOrder.BigEndian)
                : lengthExtraOctets.ToUInt64(ByteOrder.BigEndian);
        }

        if (frame.IsMasked)
        {
            frame.MaskingKey = new byte[4];
            Array.Copy(data, frame.PayloadOffset, frame.MaskingKey, 0, 4);
            // Example: for a masked frame with a 2-byte length, the offset goes from 2 to 4 and
            // then to 8, where the payload begins.
            frame.PayloadOffset += 4;
        }
        else
        {
            frame.MaskingKey = null;
        }
    }
}
