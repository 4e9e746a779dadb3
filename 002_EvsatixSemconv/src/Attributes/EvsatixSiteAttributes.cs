namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute keys for sites. They are used for counts and for identifiers in latency reporting.
/// </summary>
public static class EvsatixSiteAttributes
{
    /// <summary>
    /// Number of sites that could not be reached by the service.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SITE_COUNT = "evsatix.site.count";

    /// <summary>
    /// Site identifier referenced in a latency reporting cycle
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SITE_ID = "evsatix.site.id";

}
