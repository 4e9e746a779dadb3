namespace Shared.Client.Service;

/// <summary>
/// Form fields of the SAML response posted back to the loopback listener.
/// </summary>
public class SamlPostBack
{
    public required string SAMLResponse { get; init; }
}
