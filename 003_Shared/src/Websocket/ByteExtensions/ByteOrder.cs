/*
 * Byte-sized endianness enum; LittleEndian is the zero default.
 */
namespace Shared.Websocket.ByteExtensions;

internal enum ByteOrder : byte
{
    LittleEndian,
    BigEndian
}
