namespace Shared.Http.Exceptions;

/// <summary>
/// 406 Not Acceptable.
/// </summary>
public class HttpNotAcceptableException(string message, string body) : HttpException(406, message, body);
