/*
 * ErrorMessageException subtype whose ErrorMessage always has code 0 and no extra message.
 */
namespace Shared.Client.Logic.Exceptions;

public class IOErrorMessageException : ErrorMessageException
{
    public IOErrorMessageException(string message) : base(message)
    {
    }
}
