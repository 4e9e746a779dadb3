namespace Shared.Http.Exceptions;

/// <summary>
/// 502 Bad Gateway.
/// </summary>
public class HttpBadGatewayException(string message, string body) : HttpException(502, message, body);
