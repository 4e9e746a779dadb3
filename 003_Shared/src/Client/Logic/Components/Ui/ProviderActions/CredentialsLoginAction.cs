/*
 * Runs a username and password login with values fetched from the configuration manager, then
 * submits.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string Username { get; set; }
    public SecureBytes Password { get; set; }

    public override async Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        var credentials = await configurationManager.GetCredentialsAsync().ConfigureAwait(false);
        // When no credentials come back, Username and Password both end up null and the submit
        // still runs.
        Username = credentials?.Username;
        Password = credentials?.SecurePassword?.Clone();
        RememberMe = true;
        UseStoredCredentials = false;
        await SubmitAsync();
    }
}
