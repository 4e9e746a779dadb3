namespace Shared.Client.Resources;

/// <summary>
/// Texts of a sign-in; subclasses give the texts of a particular way of signing in.
/// </summary>
public class AuthenticationDisplayMessages
{
    public virtual string AuthenticationFailed => I18NHelper.Localize(nameof(AuthenticationFailed));
}
