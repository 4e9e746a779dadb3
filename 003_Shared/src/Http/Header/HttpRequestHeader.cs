namespace Shared.Http.Header;

public static class HttpRequestHeader
{
    /// <summary>
    /// Request line and header lines, ending with the empty line, so the body can follow directly.
    /// </summary>
    public static string Write(HttpMethod method, HttpUri uri, HttpHeaderDictionary dictionary)
    {
        return $"{MethodConverter.MethodToString(method)} {uri.Uri} HTTP/1.1\r\n"
               + HttpHeaderDictionarySerializer.Serialize(dictionary) + "\r\n\r\n";
    }
}
