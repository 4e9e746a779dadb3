namespace Evsatix.Semconv.Spans;

/// <summary>
/// Span names for controller operations. Most of them are fixed dotted names.
/// </summary>
public static class EvsatixControllerSpans
{
    /// <summary>
    /// Post audit log entry to central infrastructure
    /// </summary>
    public const string EVSATIX_CONTROLLER_AUDIT_POST = "evsatix.controller.audit.post";

    /// <summary>
    /// Evaluate auto-update eligibility criteria in the client update service
    /// </summary>
    public const string EVSATIX_CONTROLLER_AUTO_UPDATE_CRITERIA_EVALUATE = "evsatix.controller.auto_update_criteria.evaluate";
    /// <summary>
    /// Certificate handling spans. They are grouped under the evsatix.controller.cert prefix next
    /// to the sign span.
    /// </summary>
    public const string EVSATIX_CONTROLLER_CERT_PERSIST = "evsatix.controller.cert.persist";
    public const string EVSATIX_CONTROLLER_CERT_PUBLIC_KEY_PARSE = "evsatix.controller.cert.public_key_parse";

    /// <summary>
    /// Certificate sign new device certificate
    /// </summary>
    public const string EVSATIX_CONTROLLER_CERT_SIGN = "evsatix.controller.cert.sign";
    public const string EVSATIX_CONTROLLER_CERT_VALIDITY_WINDOW = "evsatix.controller.cert.validity_window";
    public const string EVSATIX_CONTROLLER_CLAIMS_TOKEN_BUILD = "evsatix.controller.claims_token.build";
    /// <summary>
    /// This one is a template, not a fixed name. The placeholders are filled in with the HTTP
    /// method and route for each request, for example "GET /sessions".
    /// </summary>
    public const string EVSATIX_CONTROLLER_CLIENT_REQUEST = "{http.request.method} {http.route}";

    /// <summary>
    /// Await client update URL retrieval from AWS flow client
    /// </summary>
    public const string EVSATIX_CONTROLLER_CLIENT_UPDATE_URL_AWAIT = "evsatix.controller.client_update_url.await";
    public const string EVSATIX_CONTROLLER_DEVICE_ONBOARD = "evsatix.controller.device.onboard";

    /// <summary>
    /// Identity provider authenticate command
    /// </summary>
    public const string EVSATIX_CONTROLLER_IDP_AUTHENTICATE = "evsatix.controller.idp.authenticate";

    /// <summary>
    /// Allocate IP addresses
    /// </summary>
    public const string EVSATIX_CONTROLLER_IP_ALLOCATE = "evsatix.controller.ip.allocate";

    /// <summary>
    /// License check during authentication
    /// </summary>
    public const string EVSATIX_CONTROLLER_LICENSE_CHECK = "evsatix.controller.license.check";

    /// <summary>
    /// OTP generation for TOTP starting or upgrading
    /// </summary>
    public const string EVSATIX_CONTROLLER_OTP_INITIALIZE = "evsatix.controller.otp.initialize";

    /// <summary>
    /// OTP validation
    /// </summary>
    public const string EVSATIX_CONTROLLER_OTP_VALIDATE = "evsatix.controller.otp.validate";

    /// <summary>
    /// Policy checker: Analyze policies in the evaluation context
    /// </summary>
    public const string EVSATIX_CONTROLLER_POLICY_ANALYZE = "evsatix.controller.policy.analyze";

    /// <summary>
    /// Policy checker: Evaluate all policies in the evaluation context
    /// </summary>
    public const string EVSATIX_CONTROLLER_POLICY_EVALUATE_ALL = "evsatix.controller.policy.evaluate_all";

    /// <summary>
    /// Rate limit: acquire a token from the capacity semaphore
    /// </summary>
    public const string EVSATIX_CONTROLLER_RATE_LIMIT_ACQUIRE = "evsatix.controller.rate_limit.acquire";

    /// <summary>
    /// Risk rules evaluation
    /// </summary>
    public const string EVSATIX_CONTROLLER_RISK_EVALUATE = "evsatix.controller.risk.evaluate";

    /// <summary>
    /// Obtain system claims from all contributors frameworks (e.g. GEO, ActiveDirectory)
    /// </summary>
    public const string EVSATIX_CONTROLLER_SYSTEM_CLAIMS_RESOLVE = "evsatix.controller.system_claims.resolve";
    /// <summary>
    /// The token signing span and the user script run span. The user_script attribute keys describe
    /// the run of user scripts.
    /// </summary>
    public const string EVSATIX_CONTROLLER_TOKEN_SIGN = "evsatix.controller.token.sign";
    public const string EVSATIX_CONTROLLER_USER_SCRIPTS_RUN = "evsatix.controller.user_scripts.run";
}
