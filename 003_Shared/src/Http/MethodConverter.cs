using Shared.Http.Header;

namespace Shared.Http;

public static class MethodConverter
{
    /// <summary>
    /// The method as written on the request line, e.g. "POST"; null when there is no method.
    /// </summary>
    public static string? MethodToString(HttpMethod? method)
    {
        return method switch
        {
            HttpMethod.Get => "GET",
            HttpMethod.Post => "POST",
            HttpMethod.Put => "PUT",
            HttpMethod.Delete => "DELETE",
            _ => null
        };
    }
}
