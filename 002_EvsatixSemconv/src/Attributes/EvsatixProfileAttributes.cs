namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute key that carries the client profile name.
/// </summary>
public static class EvsatixProfileAttributes
{
    /// <summary>
    /// Name of the Profile used for connection, used for telemetry purposes in clients
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_PROFILE_NAME = "evsatix.profile.name";

}
