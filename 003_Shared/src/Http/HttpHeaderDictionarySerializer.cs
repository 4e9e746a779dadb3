using Shared.Http.Header;

namespace Shared.Http;

public static class HttpHeaderDictionarySerializer
{
    /// <summary>
    /// "Name: value" lines joined by CRLF, without a trailing line break.
    /// </summary>
    public static string Serialize(HttpHeaderDictionary dictionary)
    {
        return string.Join("\r\n", dictionary.Headers.Select(header => header.Key + ": " + header.Value));
    }
}
