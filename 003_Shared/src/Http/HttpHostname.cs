/*
 * Wraps a host name used for the Host header, and ToString brackets it for logs.
 */
namespace Shared.Http;

public class HttpHostname(string hostname)
{
    public string HostName { get; } = hostname;

    public override string ToString()
    {
        return "[Hostname: " + HostName + "]";
    }
}
