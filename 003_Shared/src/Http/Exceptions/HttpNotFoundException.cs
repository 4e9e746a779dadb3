namespace Shared.Http.Exceptions;

/// <summary>
/// 404 Not Found.
/// </summary>
public class HttpNotFoundException(string message, string body) : HttpException(404, message, body);
