/*
 * Runs username-and-password sign-in against a controller. It pre-fills the login action from the
 * credential provider and from secure storage keyed by the settings profile, decides whether
 * sign-in may proceed without user input, and then handles submitted input. HandleInputAsync puts
 * Credentials on the provider, calls the base LoginAsync, persists the remember-me choice and
 * credentials, and finishes in either the logging-in or the onboarding-OTP state. Failures that
 * carry a display message put that message on the action and ask for new input, while a pending
 * collective failover ends the attempt with only a log entry.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Telemetry;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectCredentialsLoginHandler(
    IActionCenter actionCenter,
    AppSettings appSettings,
    IControllerLoginApi controllerLoginApi,
    ISecureStorage secureStorage,
    ISettingsManager settingsManager,
    LoginData loginData,
    SigninTelemetryScope signinTelemetry,
    CredentialProvider provider)
    : ConnectLoginHandler<CredentialsLoginAction>(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
{
    private readonly ISecureStorage secureStorage = secureStorage;
    private readonly ISettingsManager settingsManager = settingsManager;
    private readonly CredentialProvider provider = provider;

    protected override Task HandleCancelAsync(CredentialsLoginAction action) => Task.CompletedTask;

    /// <summary>
    /// When the profile is null, the action's username and password are left as they were. Only the
    /// remember-me and stored-credential flags are set in that case.
    /// </summary>
    protected override async Task DefaultActionDataAsync(CredentialsLoginAction action)
    {
        action.RememberMe = provider.RememberMe;

        if (settingsManager.Profile == null)
        {
            Log.Warn("Settings manager profile is null. Cannot fetch credentials.");
        }
        else
        {
            var storedCredentials = await secureStorage.FetchCredentialsAsync(settingsManager.Profile).ConfigureAwait(false);
            action.Username = storedCredentials?.Username;
            action.Password = storedCredentials?.SecurePassword;
        }
        
        action.UseStoredCredentials = LoginData.UseStoredCredentials;
    }
    
    /// <summary>
    /// A null profile counts as having no stored credentials. Service mode allows auto-login on its
    /// own. Web mode allows it whenever credentials are stored. Otherwise stored credentials,
    /// caller permission and the provider's remember-me flag must all be true.
    /// </summary>
    protected override async Task<bool> CanAutoLoginAsync(bool allowAutoLogin)
    {
        var hasStoredCredentials = settingsManager.Profile != null && 
                                   await secureStorage.HasCredentialsAsync(settingsManager.Profile).ConfigureAwait(false);
        
        return settingsManager.IsService || 
               (settingsManager.IsWeb && hasStoredCredentials) || 
               (hasStoredCredentials && allowAutoLogin && provider.RememberMe);
    }
    
    protected override void RemoveErrorMessages(CredentialsLoginAction action) { }
    
    protected override async Task HandleInputAsync(CredentialsLoginAction action)
    {
        var username = action.Username;
        // The action's password is disposed right after cloning, so only this local copy stays in
        // use. The `using` disposes that copy when the method returns.
        using var password = action.Password?.Clone() ?? SecureBytes.Empty;
        action.Password?.Dispose();
        
        // A username is always required. An empty password is accepted only when stored
        // credentials are to be used.
        if (string.IsNullOrEmpty(username) || (!action.UseStoredCredentials && password.Length == 0))
        {
            Log.Debug("No credentials provided.");
            action.ErrorMessage = new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);
            await RequestNewInputAsync(action, false)
                .ConfigureAwait(false);
            return;
        }
        
        // With stored credentials and a profile, the stored password replaces the typed one. If
        // nothing is stored, this yields null, and the next line falls back to an empty
        // SecureBytes.
        var storedCredentials = action.UseStoredCredentials && settingsManager.Profile != null
            ? (await secureStorage.FetchCredentialsAsync(settingsManager.Profile).ConfigureAwait(false))?.SecurePassword
            : password;
        
        // The password is cloned again so the Credentials object holds its own copy, independent
        // of the local one disposed at method exit.
        var credentials = new Credentials(username, storedCredentials?.Clone() ?? new SecureBytes([]));
        provider.Credentials = credentials;
        
        try
        {
            // Settings and credentials are persisted only after the controller accepts the login,
            // and before FinishAsync changes the state.
            await LoginAsync();
            await StoreSettingsAsync(action, credentials).ConfigureAwait(false);
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
        }
        catch (OnBoardingOtpException)
        {
            await StoreSettingsAsync(action, credentials).ConfigureAwait(false);
            try
            {
                LoginData.OnBoardingOtpSeed = await InitializeOnBoardingOtpSeedAsync().ConfigureAwait(false);
                await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
            }
            catch (CollectiveFailoverPendingException)
            {
                Log.Info("Credentials login aborted due to collective failover during onboarding OTP setup.");
                return;
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                await RequestNewInputAsync(action, false)
                    .ConfigureAwait(false);
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("Credentials login aborted due to collective failover during login.");
            return;
        }
        catch (IOErrorMessageException e)
        {
            // During auto-login the message is shown with the auto-login flag set, and the
            // exception is rethrown so the caller sees the connection failure. Interactive logins
            // only re-prompt.
            if (AutoLoginOngoing)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.AutoLoginOngoing = true;
                await RequestNewInputAsync(action, true).ConfigureAwait(false);
                throw;
            }
            
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action, false).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action, false).ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// Service mode persists nothing. ForceKeepMeSignedIn overrides the user's choice: Enabled
    /// gives true, Disabled gives false, Show uses the action's value, and any other value keeps
    /// the provider's current flag. The provider is saved to setup before the profile check, so the
    /// flag is kept even without a profile.
    /// </summary>
    private async Task StoreSettingsAsync(CredentialsLoginAction action, Credentials credentials)
    {
        if (settingsManager.IsService)
        {
            return;
        }
        
        if (LoginData.ForceKeepMeSignedIn.HasValue)
        {
            provider.RememberMe = LoginData.ForceKeepMeSignedIn.Value switch {
                Toggle.Enabled => true,
                Toggle.Disabled => false,
                Toggle.Show => action.RememberMe,
                _ => provider.RememberMe
            };
        }
        else
        {
            provider.RememberMe = action.RememberMe;
        }
        
        await AppSettings.Setup.UpdateIdentityProviderAsync(provider).ConfigureAwait(false);
        
        if (settingsManager.Profile == null)
        {
            Log.Info("Settings manager profile is null. Cannot store credentials.");
            return;
        }
        
        // With remember-me on, the credentials are written for the profile; with it off, any
        // stored credentials for the profile are removed.
        if (provider.RememberMe)
        {
            await secureStorage.StoreCredentialsAsync(credentials, settingsManager.Profile).ConfigureAwait(false);
        }
        else
        {
            await secureStorage.RemoveCredentialsAsync(settingsManager.Profile).ConfigureAwait(false);
        }
    }
}
