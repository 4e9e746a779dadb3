namespace Shared.Http.Exceptions;

/// <summary>
/// 503 Service Unavailable.
/// </summary>
public class HttpServiceUnavailableException(string message, string body) : HttpException(503, message, body);
