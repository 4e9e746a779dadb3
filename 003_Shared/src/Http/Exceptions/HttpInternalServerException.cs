namespace Shared.Http.Exceptions;

/// <summary>
/// 500 Internal Server Error.
/// </summary>
public class HttpInternalServerException(string message, string body) : HttpException(500, message, body);
