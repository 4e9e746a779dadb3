namespace Shared.Http.Exceptions;

/// <summary>
/// 412 Precondition Failed.
/// </summary>
public class HttpPreconditionFailedException(string message, string body) : HttpException(412, message, body);
