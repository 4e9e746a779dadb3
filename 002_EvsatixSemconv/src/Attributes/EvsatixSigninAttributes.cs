namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute keys for sign-in telemetry, both on the controller and from an external provider.
/// </summary>
public static class EvsatixSigninAttributes
{
    /// <summary>
    /// Human readable Sign-in details
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SIGNIN_DETAILS = "evsatix.signin.details";

    /// <summary>
    /// Number of times the browser with login page is opened after the initial one
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SIGNIN_EXTERNAL_PROVIDER_BROWSER_OPEN_COUNT = "evsatix.signin.external_provider.browser_open_count";

    /// <summary>
    /// Sign-in result outcome
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SIGNIN_EXTERNAL_PROVIDER_RESULT = "evsatix.signin.external_provider.result";

    /// <summary>
    /// Unique identifier of a sign-in active on the controller. This is returned in the "Evsatix-Signin" header of a valid API response.
    /// It cannot be used for anything outside the controller. The controller destroys it if the client does not send it back prior to login.
    /// </summary>
    public const string EVSATIX_SIGNIN_ID = "evsatix.signin.id";

    /// <summary>
    /// The sign-in associated with the old device session on reconnection
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SIGNIN_PREVIOUS_ID = "evsatix.signin.previous_id";

    /// <summary>
    /// Name of the provider triggered by a user in a sign-in operation
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SIGNIN_PROVIDER_NAME = "evsatix.signin.provider.name";

    /// <summary>
    /// Last reconnect reason forwarded from `sessiond`
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SIGNIN_RECONNECT_REASON = "evsatix.signin.reconnect_reason";

    /// <summary>
    /// Sign-in result outcome
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SIGNIN_RESULT = "evsatix.signin.result";

    /// <summary>
    /// What triggered sign-in: user or automatic
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_SIGNIN_TRIGGER = "evsatix.signin.trigger";

    /// <summary>
    /// Result values for an external provider. The strings are the same as the sign-in result
    /// values, but they belong to a different key and should stay separate.
    /// </summary>
    public static class EvsatixSigninExternalProviderResultValues
    {
       public const string SUCCESS = "success";
       public const string FAILURE = "failure";
       public const string CANCELLED = "cancelled";
    }

    /// <summary>
    /// Result values for the overall sign-in outcome.
    /// </summary>
    public static class EvsatixSigninResultValues
    {
       public const string SUCCESS = "success";
       public const string FAILURE = "failure";
       public const string CANCELLED = "cancelled";
    }

    /// <summary>
    /// Values for what started the sign-in, either an explicit user action or an automatic one.
    /// </summary>
    public static class EvsatixSigninTriggerValues
    {
       public const string USER = "user";
       public const string AUTO = "auto";
    }

}
