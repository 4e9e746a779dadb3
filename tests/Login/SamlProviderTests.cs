/*
 * Builds a SAML 2.0 response with an email-format NameID and passes it to SamlProvider in Base64.
 * It then checks the cookie key built from that response, and that the key is gone after
 * DiscardToken.
 */
using System.Text;
using Shared.Client.Logic.IdentityProviders;
using Xunit;

namespace Tests.Login;

/// <summary>
/// The SAML response held by SamlProvider yields the username for the on-boarding cookie key.
/// </summary>
public class SamlProviderTests
{
    [Fact]
    public void CookieKeyUsesEmailNameIdFromSaml2Response()
    {
        const string response =
            "<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\">" +
            "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\"><saml:Subject>" +
            "<saml:NameID Format=\"urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress\">ann@corp.test</saml:NameID>" +
            "</saml:Subject></saml:Assertion></samlp:Response>";
        // The XML is encoded as UTF-8, then as Base64, which is the form the constructor takes.
        var provider = new SamlProvider("corp", Convert.ToBase64String(Encoding.UTF8.GetBytes(response)), null);

        Assert.Equal("corp-ann@corp.test", provider.CreateDistinguishedOnBoardingCookieKey());

        provider.DiscardToken();
        // Once the token is discarded there is no username, and the key is null rather than the
        // bare provider name.
        Assert.Null(provider.CreateDistinguishedOnBoardingCookieKey());
    }
}
