namespace Shared.Http.Exceptions;

/// <summary>
/// 409 Conflict.
/// </summary>
public class HttpConflictException(string message, string body) : HttpException(409, message, body);
