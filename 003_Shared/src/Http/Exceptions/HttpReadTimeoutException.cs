namespace Shared.Http.Exceptions;

/// <summary>
/// No complete response arrived in time; reported with status 408.
/// </summary>
public class HttpReadTimeoutException(string message) : HttpException(408, message, "");
