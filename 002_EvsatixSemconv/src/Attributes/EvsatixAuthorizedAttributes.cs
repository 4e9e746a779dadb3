namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Describes the attributes of the <b>evsatix.authorized</b> entity.
/// </summary>
public static class EvsatixAuthorizedAttributes
{
    /// <summary>Indicates whether the authorized action is permitted.
    /// </summary>
    public const string EVSATIX_AUTHORIZED = "evsatix.authorized";
}
