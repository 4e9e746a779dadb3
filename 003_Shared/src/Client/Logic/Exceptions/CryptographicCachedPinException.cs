using System.Security.Cryptography;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Represents errors with cached PIN.
/// </summary>
public class CryptographicCachedPinException : CryptographicException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CryptographicCachedPinException"/> class.
    /// </summary>
    public CryptographicCachedPinException(string message) : base(message)
    {
    }
}
