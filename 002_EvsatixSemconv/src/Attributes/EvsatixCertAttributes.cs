namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Describes the attributes of the <b>evsatix.cert</b> entity.
/// </summary>
public static class EvsatixCertAttributes
{
    /// <summary>Certificate's DN(Distinguished name).
    /// </summary>
    public const string EVSATIX_CERT_DN = "evsatix.cert.dn";

    /// <summary>Whether the previous certificate of the user has been revoked. This happens when the agent requests for a newer certificate when the old one is still fresh.
    /// </summary>
    public const string EVSATIX_CERT_REVOKED_PREVIOUS = "evsatix.cert.revoked_previous";

    /// <summary>Certificate's serial number.
    /// </summary>
    public const string EVSATIX_CERT_SERIAL = "evsatix.cert.serial";

    /// <summary>The validity period of the certificate in seconds.
    /// </summary>
    public const string EVSATIX_CERT_VALIDITY_SECONDS = "evsatix.cert.validity_seconds";
}
