/*
 * Signs a user in through an OIDC provider and then logs in to the controller. Each input pass
 * first fetches provider details when no tokens are held, then tries to log in with existing
 * tokens. If that fails, it starts a provider handler that renews tokens through an external step
 * where the app waits for the user. When the handler reports back, its callback sets
 * _tryProviderLogin and requests another pass, which validates the fresh tokens; if that
 * validation also fails, the tokens are discarded and an error is shown. The private fields carry
 * state across passes, and CleanProviderHandler and CleanUpAsync reset it.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
    private ISecureStorage _secureStorage;
    private ProviderHandlerFactory _providerHandlerFactory;
    private OidcProvider _provider;
    /// <summary>
    /// The running provider handler, or null when no external renewal is active. While it is set
    /// and LoginInProgress is true, a new input pass retries this handler instead of creating
    /// another one.
    /// </summary>
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// Set by the handler callback once the provider has returned input. The next pass uses it to
    /// treat a failed validation as final rather than starting another renewal.
    /// </summary>
    private bool _tryProviderLogin;
    /// <summary>
    /// Keeps a switch-user request after action.SwitchUser has been reset, so that later Retry and
    /// RenewTokenAsync calls still receive it.
    /// </summary>
    private bool _switchUser;
    /// <summary>
    /// True while RenewTokenAsync is running and for about one second afterwards. During that
    /// window, input passes start no Retry.
    /// </summary>
    private bool _blockRetry;

    public ConnectOidcLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage,
        ProviderHandlerFactory providerHandlerFactory, LoginData loginData,
        SigninTelemetryScope signinTelemetry, OidcProvider provider)
        : base(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
    {
        _secureStorage = secureStorage;
        _providerHandlerFactory = providerHandlerFactory;
        _provider = provider;
    }

    /// <summary>
    /// Cancelling only takes effect while the external step is still waiting; once the provider
    /// callback has set _tryProviderLogin, the pass runs on to validation.
    /// </summary>
    protected override async Task HandleCancelAsync(ExternalLoginAction action)
    {
        if (!_tryProviderLogin && action.LoginInProgress)
        {
            CompleteExternalProviderWaitingForUserInput("cancelled", null);
            CompleteSignin(Telemetry.SigninResult.Cancelled);
            CleanProviderHandler();
            action.LoginInProgress = false;
            await RequestNewInputAsync(action, false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Loads the stored refresh token JSON for this provider. A null result from CreateFromJson
    /// leaves the username and refresh token null. Malformed JSON is only logged, and in that case
    /// the action's Username and Provider stay unset.
    /// </summary>
    protected override async Task DefaultActionDataAsync(ExternalLoginAction action)
    {
        try
        {
            OidcRefreshToken? oidc = OidcRefreshToken.CreateFromJson(await _secureStorage.FetchOidcRefreshTokenAsync(_provider.Name).ConfigureAwait(false));
            action.Username = oidc?.Username;
            action.Provider = _provider.Name;
            _provider.RefreshToken = oidc?.RefreshToken;
        }
        catch (FormatException)
        {
            Log.Warn("Stored RefreshToken not properly formatted.");
        }
    }

    /// <summary>
    /// Resets the handler and _tryProviderLogin but leaves _blockRetry and _switchUser as they are.
    /// </summary>
    protected override Task CleanUpAsync(ExternalLoginAction action)
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;
        return Task.CompletedTask;
    }

    protected override Task<bool> CanAutoLoginAsync(bool allowAutoLogin)
    {
        return Task.FromResult(allowAutoLogin && AppSettings.AutoSaml);
    }

    // Handlers(e.g.OIDC handler) handle their own error messages.
    protected override void RemoveErrorMessages(ExternalLoginAction action) { }

    /// <summary>
    /// Marks auto-login as ongoing and requests new input. Every caller then rethrows, so the IO
    /// failure still reaches the caller of HandleInputAsync.
    /// </summary>
    private async Task HandleExceptionsThatCanBeRetriedAsync(ExternalLoginAction action)
    {
        action.AutoLoginOngoing = true;
        await RequestNewInputAsync(action, true).ConfigureAwait(false);
    }

    protected override async Task HandleInputAsync(ExternalLoginAction action)
    {
        // get provider details from controller
        try
        {
            // Provider details are only needed, and only fetched, when no tokens are held yet.
            if (!_provider.HasTokens)
            {
                ProviderNameObject? contract = await FetchProviderDetailsAsync().ConfigureAwait(false);
                if (contract == null)
                    Log.Warn("Contract is null. Cannot update details.");
                else
                    _provider.UpdateDetails(contract);
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("OIDC login aborted due to collective failover during provider details fetch.");
            return;
        }
        catch (IOErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            // Outside auto-login the IO error is kept on the action and the pass continues. The
            // error then stops a new renewal further down unless auto-login is ongoing.
            if (AutoLoginOngoing)
            {
                await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                throw;
            }
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action, false).ConfigureAwait(false);
            return;
        }
        catch (Exception e)
        {
            Log.Warn("Failed to download additional provider details: '" + e.Message + "'");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            await RequestNewInputAsync(action, false).ConfigureAwait(false);
            return;
        }

        // Switching user drops the refresh token both in memory and in secure storage, so the next
        // renewal cannot silently reuse the previous account.
        if (action.SwitchUser)
        {
            _provider.RefreshToken = null;
            action.Username = null;
            if (_provider.Name == null)
                Log.Warn("Provider name is null. Cannot remove OIDC refresh token from secure storage.");
            else
                await _secureStorage.RemoveOidcRefreshTokenAsync(_provider.Name).ConfigureAwait(false);
            _switchUser = action.SwitchUser;
            action.SwitchUser = false;
        }

        // A handler from an earlier pass is still waiting and the provider has not reported back,
        // so the same handler is retried rather than replaced. _blockRetry suppresses this during
        // a renewal and shortly after it.
        if (!_blockRetry && _providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
        {
            await RequestNewInputAsync(action, false).ConfigureAwait(false);
            try
            {
                // The waiting step is opened before Retry so that the external flow is tracked as
                // waiting for the user.
                BeginExternalProviderWaitingForUserInput();
                ((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
            }
            catch (ErrorMessageException e)
            {
                Log.Warn("OIDC retry failed '" + e.Message + "'");
                action.ErrorMessage = e.ErrorMessage;
                await RequestNewInputAsync(action, false).ConfigureAwait(false);
            }
            return;
        }

        Log.Debug($"providerHandler is null: {_providerHandler == null}");

        bool providerLoginSucceeded;
        try
        {
            providerLoginSucceeded = await ValidateLoginAsync(action);
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("OIDC login aborted due to collective failover during login validation.");
            return;
        }

        // A new renewal starts only when validation failed, the provider has not yet returned
        // input, and no handler exists.
        if (!providerLoginSucceeded && !_tryProviderLogin && _providerHandler == null)
        {
            // An error that is already present ends the pass, except during auto-login, where
            // renewal is attempted anyway.
            if (action.ErrorMessage?.HasError() == true && !action.AutoLoginOngoing)
            {
                await RequestNewInputAsync(action, false).ConfigureAwait(false);
                return;
            }
            action.LoginInProgress = true;
            _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, false);

            try
            {
                // Set before the renewal starts so that concurrent passes do not call Retry on a
                // handler that is still starting up.
                _blockRetry = true;

                // caution: the handler input is a waiting token which calls RenewToken.
                // this input must be set as live application before. Otherwise the call would block the login further
                // like for oidc the browser would not open
                if (await RunExternalProviderWaitingForUserInputAsync(() => _providerHandler.RenewTokenAsync(async () =>
                   {
                       // Runs when the provider delivers its input. It ends the wait and schedules
                       // the validation pass.
                       await HandleHandlerInputAsync(action).ConfigureAwait(false);
                   }, action.LiveAppInstance, _switchUser, AutoLoginOngoing)).ConfigureAwait(false))
                {
                    // The renewal returned true: the handler is dropped and the tokens are
                    // validated at once. On success the pass ends; on failure the login is marked
                    // as no longer in progress, and the code falls through to request input.
                    _blockRetry = false;
                    CleanProviderHandler();
                    if (await ValidateLoginAsync(action))
                        return;

                    action.LoginInProgress = false;
                }

                // give the app some time to process other views that are currently shown
                _ = Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);

                // When no refresh token is left after renewal, the username is cleared so that a
                // stale name is not shown.
                if (string.IsNullOrEmpty(_provider.RefreshToken))
                    action.Username = null;
            }
            catch (CollectiveFailoverPendingException)
            {
                Log.Info("OIDC login aborted due to collective failover during token renewal.");
                // A collective failover ends the waiting step as cancelled and returns without
                // requesting new input.
                CompleteExternalProviderWaitingForUserInput("cancelled", null);
                return;
            }
            catch (IOErrorMessageException e)
            {
                Log.Warn("OIDC login failed '" + e.Message + "'");
                action.ErrorMessage = e.ErrorMessage;
                // During auto-login the exception is rethrown before the handler is cleaned up or
                // the waiting step is completed.
                if (AutoLoginOngoing)
                {
                    await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                    throw;
                }
                CompleteExternalProviderWaitingForUserInput("failure", e.Message);
                action.LoginInProgress = false;
                action.Username = null;
                CleanProviderHandler();
            }
            catch (ErrorMessageException e)
            {
                Log.Warn("OIDC login failed '" + e.Message + "'");
                action.ErrorMessage = e.ErrorMessage;
                CompleteExternalProviderWaitingForUserInput("failure", e.Message);
                action.LoginInProgress = false;
                action.Username = null;
                CleanProviderHandler();
            }
            // Every path through the renewal block that does not return ends here by asking the
            // user for new input.
            await RequestNewInputAsync(action, false).ConfigureAwait(false);
        }
        else if (_tryProviderLogin)
        {
            // This is the pass after the provider callback, and validation still failed. The
            // provider tokens are discarded, and a default error message is set if none is
            // present.
            action.LoginInProgress = false; ;
            action.Username = null;
            _tryProviderLogin = false;
            if (action.ErrorMessage?.HasError() != true)
                action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
            CleanProviderHandler();
            _provider.DiscardToken(false);
            await RequestNewInputAsync(action, false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns true when login finishes, either normally or in the on-boarding OTP state. It
    /// returns false when tokens are missing or an error message was set.
    /// </summary>
    private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
    {
        if (!_provider.HasTokens)
        {
            Log.Debug("OIDC tokens missing, don't try logging in yet.");
            return false;
        }

        try
        {
            await LoginAsync().ConfigureAwait(false);
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            return true;
        }
        catch (OnBoardingOtpException e)
        {
            // The controller knows a username but the ID token gave none, so that username is
            // adopted and validation runs once more. On the second run _provider.Username is
            // non-empty, which stops any further recursion.
            if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_provider.Username))
            {
                Log.Info("Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                _provider.Username = e.Username;
                return await ValidateLoginAsync(action).ConfigureAwait(false);
            }

            // The OTP seed must be stored in LoginData before FinishAsync moves the login into the
            // on-boarding OTP state.
            LoginData.OnBoardingOtpSeed = await InitializeOnBoardingOtpSeedAsync().ConfigureAwait(false);

            await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
            return true;
        }
        catch (IOErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;

            if (AutoLoginOngoing)
            {
                await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                throw;
            }

            // if we're not in auto login let the user enter the credentials on the next run
            return false;
        }
        catch (ErrorMessageException e)
        {
            // Errors that are not IO errors are shown to the user, and no retry is scheduled here.
            action.ErrorMessage = e.ErrorMessage;
        }

        return false;
    }

    /// <summary>
    /// Marks the provider step as done and completes the wait with success. It then drops the
    /// handler and forces another pass, which runs ValidateLoginAsync and, on failure, takes the
    /// _tryProviderLogin branch.
    /// </summary>
    private async Task HandleHandlerInputAsync(ExternalLoginAction action)
    {
        _tryProviderLogin = true;
        action.LoginInProgress = false;
        CompleteExternalProviderWaitingForUserInput("success", null);
        CleanProviderHandler();
        await RequestNewInputAsync(action, true).ConfigureAwait(false);
        RequireProcessing();
    }

    /// <summary>
    /// Releases the handler's resources and clears the reference, so the next pass can create a new
    /// handler or skip Retry.
    /// </summary>
    private void CleanProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }
}
