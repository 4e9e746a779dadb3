/*
 * Exception carrying a message together with the inner exception that caused it.
 */
namespace Shared.Client.Logic.Exceptions;

public class ApiVersionIncompatibleException : Exception
{
    public ApiVersionIncompatibleException(string message, Exception e) : base(message, e)
    {
    }
}
