namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute keys that describe the kind of link between client and controller.
/// </summary>
public static class EvsatixLinkAttributes
{
    /// <summary>
    /// Kind of link established between the client and the controller.
    /// Typically, the client exchanges a short-lived code for a long-lived token, so we have two kinds: "token_issuance" and "login".
    /// The "login" link kind is typically used for authentication with an identity provider (IDP).
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_LINK_KIND = "evsatix.link.kind";

    /// <summary>
    /// The only two values for the link kind key, one for token issuance and one for login.
    /// </summary>
    public static class EvsatixLinkKindValues
    {
       public const string TOKEN_ISSUANCE = "token_issuance";
       public const string LOGIN = "login";
    }

}
