namespace Shared.Http.Exceptions;

/// <summary>
/// 403 Forbidden.
/// </summary>
public class HttpForbiddenException(string message, string body) : HttpException(403, message, body);
