namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute key for the size of a policy evaluation.
/// </summary>
public static class EvsatixPolicyAttributes
{
    /// <summary>
    /// Number of policies that were subject to the evaluation.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_POLICY_COUNT = "evsatix.policy.count";

}
