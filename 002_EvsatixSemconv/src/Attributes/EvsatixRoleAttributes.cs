namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute keys for appliance roles and their health status.
/// </summary>
public static class EvsatixRoleAttributes
{
    /// <summary>
    /// Human readable role details
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_ROLE_DETAILS = "evsatix.role.details";

    /// <summary>
    /// Status of the role on the appliance
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_ROLE_STATUS = "evsatix.role.status";

    /// <summary>
    /// String representation of the Evsatix SDP Appliance Role
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_ROLE = "evsatix.role";

    /// <summary>
    /// Status values for the role status key. The strings are compared as written, so their case
    /// and spelling must stay as they are.
    /// </summary>
    public static class EvsatixRoleStatusValues
    {
       public const string HEALTHY = "healthy";
       public const string WARNING = "warning";
       public const string ERROR = "error";
       public const string BUSY = "busy";
       /// <summary>Used for missing services: for example, Support Package Disabled</summary>
       public const string NOT_AVAILABLE = "n/a";
    }

    /// <summary>
    /// Evsatix role enumeration
    /// </summary>
    public static class EvsatixRoleValues
    {
       /// <summary>
       /// Role names are snake_case strings. Whatever reads these values expects exactly these
       /// spellings.
       /// </summary>
       public const string APPLIANCE = "appliance";
       public const string CONTROLLER = "controller";
       public const string GATEWAY = "gateway";
       public const string LOG_SERVER = "log_server";
       public const string LOG_FORWARDER = "log_forwarder";
       public const string METRICS_AGGREGATOR = "metrics_aggregator";
       public const string CONNECTOR = "connector";
       public const string PORTAL = "portal";
       public const string CONNECTION_BROKER = "connection_broker";
       public const string COLLECTIVE_REPLICATION = "collective_replication";
       public const string TELEMETRY_AGGREGATOR = "telemetry_aggregator";
    }

}
