namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Describes the attributes of the <b>evsatix.entitlement</b> entity.
/// </summary>
public static class EvsatixEntitlementAttributes
{
    /// <summary>Number of client entitlements.
    /// </summary>
    public const string EVSATIX_ENTITLEMENT_COUNT = "evsatix.entitlement.count";
}
