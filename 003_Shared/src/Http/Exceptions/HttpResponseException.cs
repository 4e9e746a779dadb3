namespace Shared.Http.Exceptions;

/// <summary>
/// Any other unsuccessful status code. HttpResponseCode passes the response message; it is not
/// kept, nothing reads it.
/// </summary>
public class HttpResponseException(string message, string body, HttpResponseCode code, HttpResponseMessage responseMessage)
    : HttpException(code.Code, message, body);
