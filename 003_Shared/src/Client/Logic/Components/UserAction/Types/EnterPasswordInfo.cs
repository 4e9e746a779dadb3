using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Login information for use in Active Directory authentication.
/// </summary>
public class EnterPasswordInfo
{
    /// <summary>
    /// Container for information related to the remedy this object will satisfy
    /// </summary>
    public required RemedyProperties RemedyProperties { get; set; }

    // Credential submission fields.
    public string? Password { get; set; }

    // Certificate submission fields.

    /// <summary>
    /// AKA, the SAML response.
    /// </summary>
    public string? SamlToken { get; set; }

    /// <summary>
    /// AKA, the 'id token'.
    /// </summary>
    public string? IdToken { get; set; }

    // OIDC submission fields.
    public string? AccessToken { get; set; }
    
    /// <summary>
    /// Set only by the Certificate factory.
    /// </summary>
    public SignedData? SignedData { get; set; }

    /// <summary>
    /// Generates an <see cref="EnterPasswordInfo"/> instance for a class of SSO authentication, including User ID, Certificate, and Badge.
    /// </summary>
    /// <param name="remedyProperties">Container for information related to the remedy this object will satisfy</param>
    /// <param name="password">NOTE, in certificate and SAML code, this may also be the singularly-poorly-named: "res" field which is the authentication response passed along to AD.</param>
    /// <returns>An instance.</returns>
    public static EnterPasswordInfo Credentials(RemedyProperties remedyProperties, string password) => new()
                                                                                                       {
                                                                                                           Password = password,
                                                                                                           RemedyProperties = remedyProperties
                                                                                                       };

    /// <summary>
    /// Generates an <see cref="EnterPasswordInfo"/> instance for a class of SSO authentication, including SAML.
    /// </summary>
    /// <param name="remedyProperties">Container for information related to the remedy this object will satisfy</param>
    /// <param name="samlToken">A base64 token.</param>
    /// <returns>An instance.</returns>
    public static EnterPasswordInfo Saml(RemedyProperties remedyProperties, string samlToken) => new()
                                                                                                   {
                                                                                                       SamlToken = samlToken,
                                                                                                       RemedyProperties = remedyProperties
                                                                                                   };

    /// <summary>
    /// Generates an <see cref="EnterPasswordInfo"/> instance for a class of SSO authentication, including Certificate.
    /// </summary>
    /// <param name="remedyProperties">Container for information related to the remedy this object will satisfy</param>
    /// <param name="signedData">The data that was signed.</param>
    /// <returns>An instance.</returns>
    public static EnterPasswordInfo Certificate(RemedyProperties remedyProperties, SignedData signedData) => new()
                                                                                                             {
                                                                                                                 SignedData = signedData,
                                                                                                                 RemedyProperties = remedyProperties
                                                                                                             };

    /// <summary>
    /// Generates an <see cref="EnterPasswordInfo"/> instance for a class of SSO authentication, including OIDC.
    /// </summary>
    /// <param name="remedyProperties">Container for information related to the remedy this object will satisfy</param>
    /// <param name="idToken">The 'id token'.</param>
    /// <returns>An instance.</returns>
    public static EnterPasswordInfo Oidc(RemedyProperties remedyProperties, string idToken) => new()
                                                                                               {
                                                                                                   IdToken = idToken,
                                                                                                   RemedyProperties = remedyProperties
                                                                                               };

    /// <summary>
    /// Prints only the remedy properties, so the password, tokens and signed data never reach logs
    /// through this method.
    /// </summary>
    public override string ToString()
    {
        return $"[ClaimSuffix: '{RemedyProperties}']";
    }
}
