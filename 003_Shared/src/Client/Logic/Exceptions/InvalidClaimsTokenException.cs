/*
 * Exception carrying only a caller-supplied message, with no inner exception.
 */
namespace Shared.Client.Logic.Exceptions;

public class InvalidClaimsTokenException : Exception
{
    public InvalidClaimsTokenException(string message) : base(message)
    {
    }
}
