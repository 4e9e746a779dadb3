/*
 * Wraps the status text that ToException passes into each exception it builds.
 */
namespace Shared.Http;

public class HttpResponseMessage(string message)
{
    public string Message { get; } = message;
}
