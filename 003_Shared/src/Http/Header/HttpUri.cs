namespace Shared.Http.Header;

/// <summary>
/// The path and query of a request line, e.g. "/api/status?x=1".
/// </summary>
public class HttpUri(string uri)
{
    public string Uri { get; } = uri;

    public override string ToString()
    {
        return "[Uri: " + Uri + "]";
    }
}
