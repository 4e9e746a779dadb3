/*
 * Login action contract with a settable Authenticating flag, GoToLogin, configurator-manager
 * responses and link submission that can go to login.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface ILoginAction : IAction
{
    bool Authenticating { get; set; }

    bool GoToLogin { get; }

    Task PlapResponseAsync(IConfiguratorManager configurationManager);

    Task ServiceResponseAsync(IConfiguratorManager configurationManager);

    Task SubmitWithLinksAsync(bool goToLogin = false);
}
