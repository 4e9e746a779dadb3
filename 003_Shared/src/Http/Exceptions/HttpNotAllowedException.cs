namespace Shared.Http.Exceptions;

/// <summary>
/// 405 Method Not Allowed.
/// </summary>
public class HttpNotAllowedException(string message, string body) : HttpException(405, message, body);
