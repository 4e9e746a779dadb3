using System.Security.Cryptography;

namespace Shared.Cryptography;

/// <summary>
/// A secret (e.g. a password) held in its own pinned buffer that is zeroed on Dispose, so no
/// copy is left behind by the garbage collector moving it.
/// </summary>
public sealed class SecureBytes : IDisposable
{
    private readonly byte[] _buffer;

    /// <summary>
    /// Copies the bytes; null gives an empty buffer.
    /// </summary>
    public SecureBytes(byte[]? bytes)
    {
        _buffer = GC.AllocateUninitializedArray<byte>(bytes?.Length ?? 0, pinned: true);
        bytes?.CopyTo(_buffer, 0);
    }

    /// <summary>
    /// A new empty instance each time, so disposing it affects no one else.
    /// </summary>
    public static SecureBytes Empty => new([]);

    public int Length => _buffer.Length;

    public ReadOnlySpan<byte> AsSpan() => _buffer;

    public SecureBytes Clone() => new(_buffer);

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_buffer);
    }
}
