/*
 * Login action variant adding a read-only RememberMe flag.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface IAuthenticationsAction : ILoginAction
{ 
    bool RememberMe { get; }
}
