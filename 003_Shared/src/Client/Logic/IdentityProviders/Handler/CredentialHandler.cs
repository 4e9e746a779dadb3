using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Extensions;
using Shared.Telemetry;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Password sign-in needs no token renewal or external flow, so only the prompt factories are
/// overridden.
/// </summary>
public class CredentialHandler : ProviderHandler
{
    public CredentialHandler(CredentialProvider provider) : base(provider)
    {
    }

    /// <summary>
    ///     Create a new instance of the EnterPasswordCredentialsAction.
    /// </summary>
    /// <param name="id">The id of the parent action</param>
    /// <param name="message">Message from the challenge.</param>
    /// <param name="remedyProperties">Initial action a user has to do to fix their
    /// access</param>
    /// <returns></returns>
    public override Task<IUserAction> CreateEnterPasswordActionAsync(string id, string message,
        RemedyProperties remedyProperties, string groupId)
    {
        // The action is built synchronously and wrapped in a completed task to fit the async
        // contract.
        return Task.FromResult((IUserAction)new EnterPasswordCredentialsAction(id, message, remedyProperties, groupId));
    }

    public override Task<RenewUserAction> CreateRenewActionAsync()
    {
        return Task.FromResult((RenewUserAction)new RenewCredentialsAction(Provider.Name));
    }
}
