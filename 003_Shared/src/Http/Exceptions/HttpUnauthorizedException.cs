namespace Shared.Http.Exceptions;

/// <summary>
/// 401 Unauthorized.
/// </summary>
public class HttpUnauthorizedException(string message, string body) : HttpException(401, message, body);
