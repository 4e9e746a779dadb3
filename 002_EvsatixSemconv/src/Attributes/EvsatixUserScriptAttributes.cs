namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute keys for running user scripts: how many were evaluated, and whether the run ended by
/// timeout.
/// </summary>
public static class EvsatixUserScriptAttributes
{
    /// <summary>
    /// The number of user scripts evaluated during the execution.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_USER_SCRIPT_COUNT = "evsatix.user_script.count";

    /// <summary>
    /// Indicates whether the execution ended because of timeout or not.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_USER_SCRIPT_TIMED_OUT = "evsatix.user_script.timed_out";

}
