/*
 * Reports whether a byte order matches the running machine's native endianness.
 */
using System;

namespace Shared.Websocket.ByteExtensions
{
    static class ByteOrderExtensions
    {
        public static bool IsHostOrder(this ByteOrder order)
        {
            return BitConverter.IsLittleEndian == (order == ByteOrder.LittleEndian);
        }
    }
}
