namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// XML namespaces of the SAML 1.x and 2.0 protocol and assertion elements, for XPath lookups in a
/// SAML response.
/// </summary>
public static class Namespaces
{
    public const string Saml2P = "urn:oasis:names:tc:SAML:2.0:protocol";
    public const string Saml2Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
    public const string Saml1P = "urn:oasis:names:tc:SAML:1.0:protocol";
    public const string Saml1Assertion = "urn:oasis:names:tc:SAML:1.0:assertion";
}
