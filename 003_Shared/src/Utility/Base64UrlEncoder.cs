using System.Buffers.Text;
using System.Text;

namespace Shared.Utility;

/// <summary>
/// Base64url (RFC 4648 section 5) without padding, as used by JWTs and PKCE.
/// </summary>
public static class Base64UrlEncoder
{
    public static string Encode(byte[] data)
    {
        return Base64Url.EncodeToString(data);
    }

    /// <summary>
    /// Decodes to UTF-8 text, e.g. a JWT payload; padding may be present or not.
    /// </summary>
    public static string Decode(string value)
    {
        return Encoding.UTF8.GetString(Base64Url.DecodeFromChars(value.TrimEnd('=')));
    }
}
