namespace Shared.Http.Exceptions;

/// <summary>
/// 303 See Other. HttpResponseCode passes the Location header; it is not kept, nothing reads it.
/// </summary>
public class HttpSeeOtherException(string message, string body, string location) : HttpException(303, message, body);
