namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Describes the attributes of the <b>evsatix.device</b> entity.
/// </summary>
public static class EvsatixDeviceAttributes
{
    /// <summary>Number of device claims for the client.
    /// </summary>
    public const string EVSATIX_DEVICE_CLAIM_COUNT = "evsatix.device.claim_count";

    /// <summary>The device identifier.
    /// </summary>
    public const string EVSATIX_DEVICE_ID = "evsatix.device.id";
}
