/*
 * Encodes a WebsocketFrame into wire bytes: a two-byte header, an optional extended length, an
 * optional masking key, then the payload. A null payload is sent as an empty one. Masked frames
 * carry an XOR'd copy, so the frame's own data is not changed.
 */
using Shared.Websocket.ByteExtensions;
using System;
using System.Collections.Generic;

namespace Shared.Websocket
{
    public static class WebsocketFrameSerializer
    {
        public static byte[] SerializeFrame(WebsocketFrame frame)
        {
            var result = new List<byte>();
            var payload = frame.Payload ?? new WebsocketPayload(Array.Empty<byte>());
            byte[]? extendedPayloadLengthData;
            int payloadLength;
            // Lengths below 126 fit in the 7-bit field. Lengths 126 to 65535 set the field to 126
            // and add 2 big-endian bytes, so 300 gives 0x01 0x2C. Larger lengths set 127 and add 8
            // bytes.
            if (payload.Data.Length < 126)
            {
                payloadLength = payload.Data.Length;
                extendedPayloadLengthData = null;
            }
            else if (payload.Data.Length < 65536)
            {
                payloadLength = 126;
                extendedPayloadLengthData = ((ushort)payload.Data.Length).ToByteArray(ByteOrder.BigEndian);
            }
            else
            {
                payloadLength = 127;
                extendedPayloadLengthData = ((long)payload.Data.Length).ToByteArray(ByteOrder.BigEndian);
            }

            // Bits are packed high to low as FIN, RSV1 to RSV3, a 4-bit opcode, MASK and the 7-bit
            // length. A final, unmasked frame with opcode 1 and 5 bytes of payload gives 0x81
            // 0x05.
            int octetA = frame.IsFin.ToBit();
            octetA = (octetA << 1) + frame.IsRsv1.ToBit();
            octetA = (octetA << 1) + frame.IsRsv2.ToBit();
            octetA = (octetA << 1) + frame.IsRsv3.ToBit();
            octetA = (octetA << 4) + ((byte)frame.Opcode);
            octetA = (octetA << 1) + frame.IsMasked.ToBit();
            octetA = (octetA << 7) + payloadLength;
            result.AddRange(((ushort)octetA).ToByteArray(ByteOrder.BigEndian));
            if (extendedPayloadLengthData != null)
                result.AddRange(extendedPayloadLengthData);
            // MaskingKey
            if (frame != null && frame.IsMasked && frame.MaskingKey != null)
            {
                result.AddRange(frame.MaskingKey);
                var maskedData = new byte[payload.Data.Length];
                WebsocketMasking.MaskPayload(payload.Data, 0, payload.Data.Length, maskedData, 0, frame.MaskingKey);
                result.AddRange(maskedData);
            }
            else
                result.AddRange(payload.Data);
            return result.ToArray();
        }
    }
}
