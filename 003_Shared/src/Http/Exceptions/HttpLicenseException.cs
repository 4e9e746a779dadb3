namespace Shared.Http.Exceptions;

/// <summary>
/// 402 Payment Required, which the controller sends for a licence problem.
/// </summary>
public class HttpLicenseException(string message, string body) : HttpException(402, message, body);
