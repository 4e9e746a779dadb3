namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute keys for risk evaluation. The evaluated flag is a 0/1 integer, not a boolean.
/// </summary>
public static class EvsatixRiskAttributes
{
    /// <summary>
    /// Reason for a risk evaluation anomaly, such as when the evaluation is aborted or skipped.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_RISK_REASON = "evsatix.risk.reason";

    /// <summary>
    /// Number of risk rules evaluated.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_RISK_RULE_COUNT = "evsatix.risk.rule_count";

    /// <summary>
    /// The 0/1 integer flag indicating whether a risk evaluation succeeded (1) or not (0).
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_RISK_EVALUATED = "evsatix.risk.evaluated";

    /// <summary>
    /// Reasons for skipped or aborted risk evaluations. They go with the reason key when the
    /// evaluated flag is 0.
    /// </summary>
    public static class EvsatixRiskReasonValues
    {
       public const string NO_DEVICE_CLAIMS = "no_device_claims";
       public const string RISK_ENGINE_UNREACHABLE = "risk_engine_unreachable";
    }

}
