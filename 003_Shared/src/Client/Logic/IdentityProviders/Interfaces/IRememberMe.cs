/*
 * Read-write RememberMe flag; IAuthenticationsAction exposes a read-only one.
 */
namespace Shared.Client.Logic.IdentityProviders.Interfaces;

public interface IRememberMe
{
    bool RememberMe { get; set; }
}
