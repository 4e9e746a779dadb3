/*
 * Declares a disposable listener that starts, answers pings within a timeout and signals shutdown.
 */
namespace Shared.Client.Service;

public interface IServiceListener : IDisposable
{
    void Start();
    void Dispose(bool killConnections);
    Task<bool> PingAsync(int timeoutMilliseconds);
    event Action OnShutdown;
}
