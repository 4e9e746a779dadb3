using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// What a successful authentication leaves for the caller to show; null PasswordWarning means
/// the password is not about to expire.
/// </summary>
public class PostAuthenticationResponse
{
    public PasswordWarningContract? PasswordWarning { get; set; }
}
