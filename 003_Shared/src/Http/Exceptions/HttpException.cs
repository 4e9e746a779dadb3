namespace Shared.Http.Exceptions;

/// <summary>
/// An HTTP response that was not a success, with its status code and body.
/// </summary>
public class HttpException(int statusCode, string message, string body) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    public string Body { get; } = body;
}
