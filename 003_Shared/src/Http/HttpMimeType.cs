/*
 * Wraps a MIME type string sent as Content-Type, and ToString brackets it for logs.
 */
namespace Shared.Http;

public class HttpMimeType(string mimeType)
{
    public string Mime { get; } = mimeType;

    public override string ToString()
    {
        return "[Mime: " + Mime + "]";
    }
}
