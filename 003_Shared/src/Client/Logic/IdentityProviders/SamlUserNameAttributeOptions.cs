namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// How the username is looked up in a SAML response: whether the name may hold extended
/// characters (wrapped in CDATA), and the name of a custom attribute that carries it.
/// </summary>
public class SamlUserNameAttributeOptions
{
    public bool NameAttributeUsesExtendedCharacters { get; init; } = true;

    public string? UserNameAttributeToLookFor { get; init; }
}
