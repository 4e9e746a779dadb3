namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute keys for IP allocation telemetry. Every constant is a wire name that dashboards and
/// queries match on, so renaming a value breaks them even when the constant name stays the same.
/// </summary>
public static class EvsatixIpAllocationAttributes
{
    /// <summary>
    /// Reason a claimed virtual IP was not actually allocated to the site member (e.g. too many VLAN subnets configured).
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_IP_ALLOCATION_REASON = "evsatix.ip_allocation.reason";

    /// <summary>
    /// Site ID identifying the site whose virtual IPs failed to map. Sites failing to map means they can't be reached by the client.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_IP_ALLOCATION_SITES_FAILED_MAPPING = "evsatix.ip_allocation.sites_failed_mapping";

    /// <summary>
    /// The 0/1 integer flag indicating whether an IP allocation succeeded (1) or not (0).
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_IP_ALLOCATION_ALLOCATED = "evsatix.ip_allocation.allocated";

    /// <summary>
    /// Allowed values for the reason key. Emitters should pick one of these strings rather than
    /// free text so that the attribute keeps a small, fixed set of values.
    /// </summary>
    public static class EvsatixIpAllocationReasonValues
    {
       public const string POOL_FULL = "pool_full";
       public const string MAINTENANCE_MODE = "maintenance_mode";
       public const string LOCK_TIMEOUT = "lock_timeout";
       /// <summary>
       /// Catch-all reason for failures that match none of the named cases above.
       /// </summary>
       public const string UNEXPECTED = "unexpected";
    }

}
