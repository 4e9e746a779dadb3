/*
 * Exception that carries a user-facing error text alongside its technical message.
 */
namespace Shared.Client.Url;

public class UrlException : Exception
{
    public UrlException(string message, string userFriendlyError) : base(message)
    {
        UserFriendlyError = userFriendlyError;
    }

    public string UserFriendlyError { get; }
}
