using System.Security.Cryptography;

namespace Shared.Websocket.Security;

public static class Sha1Digest
{
    /// <summary>
    /// SHA-1, as the handshake's Sec-WebSocket-Accept value requires.
    /// </summary>
    public static byte[] ComputeHash(byte[] data)
    {
        return SHA1.HashData(data);
    }
}
