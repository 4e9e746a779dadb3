namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Key for the pool whose allocation lock timed out, which pairs with the lock_timeout reason.
/// </summary>
public static class EvsatixIpPoolAttributes
{
    /// <summary>
    /// ID of the IP address pool where the allocation lock timed out.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_IP_POOL_ID = "evsatix.ip_pool.id";

}
