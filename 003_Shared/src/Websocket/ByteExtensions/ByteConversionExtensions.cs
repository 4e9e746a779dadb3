using System.Buffers.Binary;

namespace Shared.Websocket.ByteExtensions;

/// <summary>
/// Integers to and from bytes in a chosen byte order, and flags to bits, for frame headers.
/// </summary>
internal static class ByteConversionExtensions
{
    public static byte[] ToByteArray(this ushort value, ByteOrder order)
    {
        var bytes = new byte[2];
        if (order == ByteOrder.BigEndian)
            BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        else
            BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        return bytes;
    }

    public static byte[] ToByteArray(this long value, ByteOrder order)
    {
        var bytes = new byte[8];
        if (order == ByteOrder.BigEndian)
            BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        else
            BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        return bytes;
    }

    /// <summary>
    /// Reads the first two bytes.
    /// </summary>
    public static ushort ToUInt16(this byte[] bytes, ByteOrder order)
    {
        return order == ByteOrder.BigEndian
            ? BinaryPrimitives.ReadUInt16BigEndian(bytes)
            : BinaryPrimitives.ReadUInt16LittleEndian(bytes);
    }

    /// <summary>
    /// Reads the first eight bytes.
    /// </summary>
    public static ulong ToUInt64(this byte[] bytes, ByteOrder order)
    {
        return order == ByteOrder.BigEndian
            ? BinaryPrimitives.ReadUInt64BigEndian(bytes)
            : BinaryPrimitives.ReadUInt64LittleEndian(bytes);
    }

    public static int ToBit(this bool value)
    {
        return value ? 1 : 0;
    }
}
