namespace Shared.Http.Exceptions;

/// <summary>
/// 422 Unprocessable Entity.
/// </summary>
public class HttpUnprocessableEntityException(string message, string body) : HttpException(422, message, body);
