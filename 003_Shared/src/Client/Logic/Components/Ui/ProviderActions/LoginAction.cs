/*
 * Base login action built on processing state, with optional go-to-login submission and a response
 * hook that fails unless overridden.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class LoginAction : ProcessingAction, ILoginAction
{
    public bool GoToLogin { get; private set; }

    /// <summary>
    /// An alias for Processing; setting either one changes both.
    /// </summary>
    public bool Authenticating { get => Processing; set => Processing = value; }

    public async Task SubmitWithLinksAsync(bool goToLogin = false)
    {
        // Set before submitting, so GoToLogin is already visible while processing runs.
        GoToLogin = goToLogin;
        await SubmitWithProcessingAsync().ConfigureAwait(false);
    }

    public Task PlapResponseAsync(IConfiguratorManager configurationManager)
    {
        // Simply forwards to ServiceResponseAsync, so subclasses override only that method.
        return ServiceResponseAsync(configurationManager);
    }

    public virtual Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        throw new ProviderNotSupportedException("Identity provider is not supported");
    }
}
