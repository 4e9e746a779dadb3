namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Describes the attributes of the <b>evsatix.appliance</b> entity.
/// </summary>
public static class EvsatixApplianceAttributes
{
    /// <summary>A universally unique identifier for the appliance.
    /// </summary>
    public const string EVSATIX_APPLIANCE_ID = "evsatix.appliance.id";

    /// <summary>A label assigned to the appliance.
    /// </summary>
    public const string EVSATIX_APPLIANCE_NAME = "evsatix.appliance.name";

    /// <summary>The roles this appliance must perform.
    /// <p>
    /// This attribute MUST be provided as a string array.
    /// </summary>
    public const string EVSATIX_APPLIANCE_ROLES = "evsatix.appliance.roles";

    /// <summary>Denotes the state of the appliance in its lifecycle.
    /// </summary>
    public const string EVSATIX_APPLIANCE_STATE = "evsatix.appliance.state";

    /// <summary>Appliance health status.
    /// </summary>
    public const string EVSATIX_APPLIANCE_STATUS = "evsatix.appliance.status";

    /// <summary>The software version of the appliance.
    /// </summary>
    public const string EVSATIX_APPLIANCE_VERSION = "evsatix.appliance.version";
    /// <summary>
    /// Allowed values for the appliance state attribute. Emitted values must match these strings
    /// exactly, in lowercase with underscores, because backends compare the text verbatim. Adding a
    /// constant extends the allowed set, and renaming a string breaks any query or dashboard keyed
    /// on the old value.
    /// </summary>
    public static class EvsatixApplianceStateValues
    {
        /// <summary>Appliance is initializing.
        /// </summary>
        public const string INIT = "init";

        /// <summary>Appliance is waiting for configuration.
        /// </summary>
        public const string WAITING_CONFIG = "waiting_config";

        /// <summary>Appliance is migrating its data.
        /// </summary>
        public const string DATA_MIGRATION = "data_migration";

        /// <summary>Appliance is upgrading its software.
        /// </summary>
        public const string UPGRADING = "upgrading";

        /// <summary>Appliance is initializing its cloud connectivity.
        /// </summary>
        public const string CLOUD_INITIALIZING = "cloud_initializing";

        /// <summary>Appliance is activating.
        /// </summary>
        public const string APPLIANCE_ACTIVATING = "appliance_activating";

        /// <summary>Appliance is registering with the controller.
        /// </summary>
        public const string APPLIANCE_REGISTERING = "appliance_registering";

        /// <summary>Appliance is ready to serve requests.
        /// </summary>
        public const string APPLIANCE_READY = "appliance_ready";

        /// <summary>Controller is ready to serve requests.
        /// </summary>
        public const string CONTROLLER_READY = "controller_ready";
    }
    /// <summary>
    /// Allowed values for the appliance status attribute. The missing status is spelled "n/a", not
    /// "not_available", so code that builds values from constant names will produce a string no
    /// consumer expects. All the other values are lowercase words, and the status is a separate
    /// attribute from the lifecycle state.
    /// </summary>
    public static class EvsatixApplianceStatusValues
    {
        /// <summary>Appliance is healthy.
        /// </summary>
        public const string HEALTHY = "healthy";

        /// <summary>Appliance has a warning.
        /// </summary>
        public const string WARNING = "warning";

        /// <summary>Appliance has an error.
        /// </summary>
        public const string ERROR = "error";

        /// <summary>Appliance is busy.
        /// </summary>
        public const string BUSY = "busy";

        /// <summary>Health status not available.
        /// </summary>
        public const string NOT_AVAILABLE = "n/a";
    }
}
