namespace Evsatix.Semconv.Events;

/// <summary>
/// Event names emitted by controller mechanisms. They share the evsatix.controller prefix with the
/// controller span names, but they are events, not spans.
/// </summary>
public static class EvsatixControllerEvents
{
    /// <summary>
    /// Events emitted by IP allocation mechanism
    /// </summary>
    public const string EVSATIX_CONTROLLER_IP_ALLOCATION = "evsatix.controller.ip_allocation";

    /// <summary>
    /// Events emitted by login flow
    /// </summary>
    public const string EVSATIX_CONTROLLER_LOGIN = "evsatix.controller.login";

    /// <summary>
    /// Events emitted by policy decision engine
    /// </summary>
    public const string EVSATIX_CONTROLLER_POLICY_DECISION = "evsatix.controller.policy_decision";

    /// <summary>
    /// Events emitted by posture evaluation
    /// </summary>
    public const string EVSATIX_CONTROLLER_POSTURE_EVALUATION = "evsatix.controller.posture_evaluation";

    /// <summary>
    /// Events emitted by token issuance mechanism
    /// </summary>
    public const string EVSATIX_CONTROLLER_TOKEN_ISSUANCE = "evsatix.controller.token_issuance";
}
