using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// Symmetric encryption, hashing and random values. Encrypted text is base64 of
/// nonce (12 bytes) | ciphertext | tag (16 bytes) under AES-256-GCM, the layout the UI's key
/// exchange also uses.
/// </summary>
public static class Crypto
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string AlphaNumericCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Encrypts UTF-8 text with the base64 key (32 bytes) and a fresh random nonce.
    /// </summary>
    public static string EncryptUsingKeyGcm(string plainText, string keyBase64)
    {
        return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(plainText), Convert.FromBase64String(keyBase64)));
    }

    /// <summary>
    /// Reverses <see cref="EncryptUsingKeyGcm"/>. Throws CryptographicException when the text was
    /// not made with this key or was altered, FormatException when it is not base64.
    /// </summary>
    public static string DecryptUsingKey(string cipherTextBase64, string keyBase64)
    {
        return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(cipherTextBase64), Convert.FromBase64String(keyBase64)));
    }

    /// <summary>
    /// Like <see cref="DecryptUsingKey"/> with the key taken as SHA-256 of the pass phrase,
    /// without a salt.
    /// </summary>
    public static string DecryptNoSalt(string cipherTextBase64, string passPhrase)
    {
        return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(cipherTextBase64), SHA256.HashData(Encoding.UTF8.GetBytes(passPhrase))));
    }

    public static byte[] Generate256BitsOfRandomEntropy()
    {
        return RandomNumberGenerator.GetBytes(32);
    }

    /// <summary>
    /// A random string of the given length from A-Z, a-z and 0-9.
    /// </summary>
    public static string GenerateAlphaNumericRandomBytes(int length)
    {
        return RandomNumberGenerator.GetString(AlphaNumericCharacters, length);
    }

    /// <summary>
    /// SHA-256 of the UTF-8 text as lowercase hex.
    /// </summary>
    public static string ComputeSha256Hash(string text)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    private static byte[] Encrypt(byte[] plain, byte[] key)
    {
        var result = new byte[NonceSize + plain.Length + TagSize];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, result.AsSpan(NonceSize, plain.Length), result.AsSpan(NonceSize + plain.Length));
        return result;
    }

    private static byte[] Decrypt(byte[] data, byte[] key)
    {
        if (data.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Encrypted data is too short.");
        }

        var cipherLength = data.Length - NonceSize - TagSize;
        var plain = new byte[cipherLength];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, cipherLength), data.AsSpan(NonceSize + cipherLength), plain);
        return plain;
    }
}
