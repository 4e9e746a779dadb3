namespace Shared.Communication;

public static class CommunicationHelper
{
    /// <summary>
    /// Used when the caller gives no timeout.
    /// </summary>
    private const int DefaultTimeoutMilliseconds = 30_000;

    /// <summary>
    /// A source that cancels after the timeout; -1 never cancels.
    /// </summary>
    public static CancellationTokenSource GetTimeoutTokenSource(int? timeoutMilliseconds = null)
    {
        return new CancellationTokenSource(timeoutMilliseconds ?? DefaultTimeoutMilliseconds);
    }
}
