namespace Shared.Http.Exceptions;

/// <summary>
/// Any other unsuccessful status code.
/// </summary>
public class HttpResponseException(string message, string body, HttpResponseCode code, HttpResponseMessage responseMessage)
    : HttpException(code.Code, message, body)
{
    public HttpResponseMessage ResponseMessage { get; } = responseMessage;
}
