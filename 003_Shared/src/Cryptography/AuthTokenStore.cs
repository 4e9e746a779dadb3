using System.Security.Cryptography;

namespace Shared.Cryptography;

public static class AuthTokenStore
{
    private static readonly Lock LockObject = new();
    private static string Token;

    /// <summary>
    /// Synchronize SPA auth token regeneration on this single static instancewith a lock.
    /// Create the token at startup only if it doesnt exist already
    /// </summary>
    /// <returns> Retursn the generated Auth Token </returns>
    public static string GetOrCreate()
    {
        // The lock makes concurrent first calls agree on a single token.
        using var _ = LockObject.EnterScope();

        // Should not happen but handle anyway
        if (!string.IsNullOrEmpty(Token))
        {
            return Token;
        }

        // 32 random bytes from the system generator encode to 43 URL-safe characters once the
        // padding is removed.
        byte[] tokenBytes = new byte[32];
        RandomNumberGenerator.Fill(tokenBytes);
        Token = Base64UrlEncode(tokenBytes);
        return Token;
    }

    private static string Base64UrlEncode(byte[] data)
    {
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
