namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute key for the number of ringfence rules that are checked.
/// </summary>
public static class EvsatixRingfenceRuleAttributes
{
    /// <summary>
    /// Number of ringfence rules to check
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_RINGFENCE_RULE_COUNT = "evsatix.ringfence_rule.count";

}
