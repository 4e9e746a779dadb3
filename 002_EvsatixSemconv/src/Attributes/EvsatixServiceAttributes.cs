namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute keys for systemd service actions run by the installer.
/// </summary>
public static class EvsatixServiceAttributes
{
    /// <summary>
    /// Action applied to a systemd service unit by an evsatix-installer operation
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SERVICE_ACTION = "evsatix.service.action";

    /// <summary>
    /// Systemd ActiveState of the service immediately before the action was dispatched
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SERVICE_PREVIOUS_STATE = "evsatix.service.previous_state";

    /// <summary>
    /// Human-readable reason an action was skipped or cancelled (for example, disabled rule or already running)
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SERVICE_REASON = "evsatix.service.reason";

    /// <summary>
    /// Systemd unit name targeted by the service action, without .service suffix
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SERVICE_UNIT = "evsatix.service.unit";

    /// <summary>
    /// Actions that can be applied to a unit. Unlike the other values in this group, cz-reload uses
    /// a hyphen, not an underscore, and must be sent exactly like that.
    /// </summary>
    public static class EvsatixServiceActionValues
    {
       public const string START = "start";
       public const string STOP = "stop";
       public const string RESTART = "restart";
       public const string RELOAD = "reload";
       public const string CZ_RELOAD = "cz-reload";
    }

    /// <summary>
    /// Values for the previous state key. They are written in systemd ActiveState lowercase
    /// spelling.
    /// </summary>
    public static class EvsatixServicePreviousStateValues
    {
       public const string ACTIVE = "active";
       public const string INACTIVE = "inactive";
       public const string FAILED = "failed";
       public const string RELOADING = "reloading";
       public const string ACTIVATING = "activating";
       public const string DEACTIVATING = "deactivating";
       public const string MAINTENANCE = "maintenance";
       public const string REFRESHING = "refreshing";
    }

}
