namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute keys for state machine telemetry. The attempt counter starts at 1 and the action index
/// starts at 0, so the two must not be mixed up when they are set.
/// </summary>
public static class EvsatixThemachineAttributes
{
    /// <summary>
    /// 1-based attempt index for the action inside the retry pipeline.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_ACTION_ATTEMPT = "evsatix.themachine.action.attempt";

    /// <summary>
    /// Reason captured when an action is cancelled by the pipeline.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_ACTION_CANCELLED_REASON = "evsatix.themachine.action.cancelled.reason";

    /// <summary>
    /// Zero-based position of the action inside the transition's pipeline.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_ACTION_INDEX = "evsatix.themachine.action.index";

    /// <summary>
    /// CLR type name of the action being executed.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_ACTION_NAME = "evsatix.themachine.action.name";

    /// <summary>
    /// Terminal outcome tag on the elpc.change span: success / failure / cancelled.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_CHANGE_RESULT = "evsatix.themachine.change.result";

    /// <summary>
    /// Free-form change-event description (for example, the user request type).
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_CHANGE_DESCRIPTION = "evsatix.themachine.change.description";

    /// <summary>
    /// Human-readable details of a state-machine change event.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_CHANGE_DETAILS = "evsatix.themachine.change.details";

    /// <summary>
    /// Type identifier that triggered the change (e.g. concrete event submission type, user-request type, …).
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_CHANGE_EVENT_TYPE = "evsatix.themachine.change.event.type";

    /// <summary>
    /// Monotonic id assigned to the change. Stable across spans/events for the same change.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_CHANGE_ID = "evsatix.themachine.change.id";

    /// <summary>
    /// Value of the event.id NServiceBus header recorded on the job span (used to join with ServiceControl data).
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_EVENT_ID = "evsatix.themachine.event.id";

    /// <summary>
    /// Type identifier of the state-machine event being processed.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_EVENT_TYPE = "evsatix.themachine.event.type";

    /// <summary>
    /// Flag indicating whether the job represents a fault re-raise or a regular dispatch.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_RETRY = "evsatix.themachine.retry";

    /// <summary>
    /// Retry attempt number supplied by the dispatcher, when present.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_RETRY_ATTEMPT = "evsatix.themachine.retry.attempt";

    /// <summary>
    /// Underlying event id of the failed dispatch that triggered a retry.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_RETRY_EVENT_ID = "evsatix.themachine.retry.event_id";

    /// <summary>
    /// Rollback state at switch time; true means the transition rolls the machine back without persisting the rollback state.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_ROLLBACK = "evsatix.themachine.rollback";

    /// <summary>
    /// State name being rolled back to when the rollback flag is set on a switch event.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_ROLLBACK_STATE = "evsatix.themachine.rollback.state";

    /// <summary>
    /// Name of the source state label.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_STATE_LABEL_FROM = "evsatix.themachine.state.label.from";

    /// <summary>
    /// Name of the destination state label.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_STATE_LABEL_TO = "evsatix.themachine.state.label.to";

    /// <summary>
    /// Monotonic id assigned to each transition executed inside a change, used to attach spans and events to a specific transition.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_THEMACHINE_TRANSITION_ID = "evsatix.themachine.transition.id";

    /// <summary>
    /// Terminal outcome values for the change result key, which is recorded on the change span.
    /// </summary>
    public static class EvsatixThemachineChangeResultValues
    {
       public const string SUCCESS = "success";
       public const string FAILURE = "failure";
       public const string CANCELLED = "cancelled";
    }

}
