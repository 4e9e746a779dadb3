namespace Shared.Ssl.Exceptions;

/// <summary>
/// Exception throw on issues with create/connect without proper certificate.
/// </summary>
public class SslConnectException : System.IO.IOException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SslConnectException"/> class.
    /// </summary>
    public SslConnectException(string message) : base(message)
    {
    }
}
