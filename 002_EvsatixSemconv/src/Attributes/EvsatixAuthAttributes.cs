namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Describes the attributes of the <b>evsatix.auth</b> entity.
/// </summary>
public static class EvsatixAuthAttributes
{
    /// <summary>Whether the user password has expired, forcing a warning to the user.
    /// </summary>
    public const string EVSATIX_AUTH_PASSWORD_WARNING = "evsatix.auth.password_warning";

    /// <summary>Type of the authentication.
    /// </summary>
    public const string EVSATIX_AUTH_TYPE = "evsatix.auth.type";
    /// <summary>
    /// Allowed values for the authentication type attribute. Unlike the appliance values, these are
    /// capitalized ("Client", "Admin"). Since matching is on the exact string, emitting "client" or
    /// "admin" would count as a different value.
    /// </summary>
    public static class EvsatixAuthTypeValues
    {
        /// <summary>Client authentication.
        /// </summary>
        public const string CLIENT = "Client";

        /// <summary>Admin authentication.
        /// </summary>
        public const string ADMIN = "Admin";
    }
}
