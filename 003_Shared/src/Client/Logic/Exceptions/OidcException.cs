/*
 * Exception carrying only a caller-supplied message, with no inner exception.
 */
namespace Shared.Client.Logic.Exceptions;

public class OidcException : Exception
{
    public OidcException(string message) : base(message)
    {
    }
}
