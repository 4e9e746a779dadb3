using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler;

public abstract class ProviderHandler
{
    internal readonly IdentityProvider Provider;

    protected ProviderHandler(IdentityProvider provider)
    {
        Provider = provider;
    }

    public abstract Task<IUserAction> CreateEnterPasswordActionAsync(string id, string message,
        RemedyProperties remedyProperties, string groupId);

    public abstract Task<RenewUserAction> CreateRenewActionAsync();

    public virtual void CleanUp()
    {
    }

    /// <summary>
    ///     Attempts to renew the OAuth token. Only supported by the gui client.
    /// </summary>
    /// <param name="doneAsync"></param>
    /// <param name="liveAppInstance"></param>
    /// <param name="switchUser"></param>
    /// <param name="autoLoginOngoing"></param>
    /// <returns>True if token was renewed automatically, false a token process needs to be initiated by the user</returns>
    public virtual async Task<bool> RenewTokenAsync(Func<Task> doneAsync, Guid? liveAppInstance = null, bool switchUser = false,
        bool autoLoginOngoing = false)
    {
        // The default has no token flow. It reports completion right away and tells the caller
        // that user action is needed.
        await doneAsync().ConfigureAwait(false);
        return false;
    }

    /// <summary>
    ///     Attempts to renew the OAuth token. Only supported by the gui client.
    /// </summary>
    /// <returns>True if token was renewed using the refresh token OR did not need renewal. Silently returns False if refresh token has expired or doesn't exist.</returns>
    public virtual Task<bool> RenewUsingRefreshTokenOnlyAsync()
    {
        return Task.FromResult(false);
    }
}
