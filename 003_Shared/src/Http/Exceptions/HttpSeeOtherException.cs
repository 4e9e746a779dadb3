namespace Shared.Http.Exceptions;

/// <summary>
/// 303 See Other; Location holds the address the server points to.
/// </summary>
public class HttpSeeOtherException(string message, string body, string location) : HttpException(303, message, body)
{
    public string Location { get; } = location;
}
