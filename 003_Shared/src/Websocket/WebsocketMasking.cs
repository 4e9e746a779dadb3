/*
 * Applies the WebSocket XOR mask, cycling through the key bytes. XOR is its own inverse, so
 * unmasking is the same call.
 */
using System.Collections.Generic;

namespace Shared.Websocket
{
    public static class WebsocketMasking
    {
        public static void MaskPayload(IList<byte> input, int inputOffset, int? inputLength, IList<byte> output, int outputOffset, byte[] MaskingKey)
        {
            // Byte 5 uses key byte 5 % 4 = 1. A null inputLength makes the comparison false, so
            // nothing is written.
            for (int x = 0; x < inputLength; x++)
                output[x + outputOffset] = (byte)(input[x + inputOffset] ^ MaskingKey[x % MaskingKey.Length]);
        }

        public static void UnmaskPayload(IList<byte> input, int inputOffset, int? inputLength, IList<byte> output, int outputOffset, byte[] MaskingKey)
            => MaskPayload(input, inputOffset, inputLength, output, outputOffset, MaskingKey);
    }
}
