namespace Evsatix.Semconv.Events;

/// <summary>
/// Event names emitted by appliances for role status, service actions and overall status.
/// </summary>
public static class EvsatixApplianceEvents
{
    /// <summary>
    /// A role on the appliance has its status changed
    /// </summary>
    public const string EVSATIX_APPLIANCE_ROLE_STATUS = "evsatix.appliance.role_status";

    /// <summary>
    /// A service role enabled on appliance
    /// </summary>
    public const string EVSATIX_APPLIANCE_SERVICE_ACTION = "evsatix.appliance.service_action";

    /// <summary>
    /// Appliance registered in the infrastructure details and status
    /// </summary>
    public const string EVSATIX_APPLIANCE_STATUS = "evsatix.appliance.status";
}
