/*
 * Runs a SAML sign-in against the controller as a series of input passes driven by the base
 * ConnectLoginHandler. Each pass of HandleInputAsync may first refresh the provider's redirect
 * URL. It then tries to validate the login with the controller. If validation throws
 * HttpSeeOtherException, the pass creates a provider handler and waits for the external provider.
 * The provider's callback sets _tryProviderLogin and requests another pass, which validates again
 * with the new token; a failure on that pass ends the attempt with an error. _providerHandler and
 * _tryProviderLogin carry state between passes, and the cancel, cleanup and error paths reset
 * them.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        /// <summary>
        /// Builds the provider handler only when a pass actually needs the external provider.
        /// </summary>
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SamlProvider _provider;
        /// <summary>
        /// Non-null only while a provider round trip is pending; CleanProviderHandler and
        /// CleanUpAsync reset it.
        /// </summary>
        private ProviderHandler? _providerHandler;
        /// <summary>
        /// True from the provider callback until the next pass has validated the returned token, so
        /// that pass knows a failure is final.
        /// </summary>
        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            LoginData loginData, SigninTelemetryScope signinTelemetry, SamlProvider provider)
            : base(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
        {
            _providerHandlerFactory = providerHandlerFactory;
            _provider = provider;
        }

        protected override async Task HandleCancelAsync(ExternalLoginAction action)
        {
            // Once the provider has already returned, the follow-up validation pass owns the
            // outcome, so a cancel then has nothing to undo.
            if (_tryProviderLogin || !action.LoginInProgress)
            {
                // Ignore cancel, if the provider login is in progress
                return;
            }

            CompleteExternalProviderWaitingForUserInput("cancelled", null);
            CompleteSignin(Telemetry.SigninResult.Cancelled);
            // The handler is cleared before requesting new input, so a later pass starts a fresh
            // provider round trip.
            CleanProviderHandler();

            action.LoginInProgress = false;
            await RequestNewInputAsync(action, false).ConfigureAwait(false);
        }

        protected override Task DefaultActionDataAsync(ExternalLoginAction action)
        {
            // Fills the action's provider field from the configured SAML provider so input starts
            // with it preset.
            action.Provider = _provider.Name;
            return Task.CompletedTask;
        }

        protected override Task CleanUpAsync(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            // Unlike CleanProviderHandler, also resets _tryProviderLogin, so a later attempt does
            // not treat its first validation as the post-provider retry.
            _tryProviderLogin = false;

            return Task.CompletedTask;
        }

        protected override Task<bool> CanAutoLoginAsync(bool allowAutoLogin)
        {
            // Auto login happens only when the caller allows it and AutoSaml is set; for example,
            // allowAutoLogin true with AutoSaml false gives false.
            return Task.FromResult(allowAutoLogin && AppSettings.AutoSaml);
        }

        /// <summary>
        /// Errors set by an earlier pass, such as the one from the post-provider failure path, must
        /// survive into the next RequestNewInputAsync call.
        /// </summary>
        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
            // Don't clear the error message
        }

        private async Task HandleExceptionsThatCanBeRetriedAsync(ExternalLoginAction action)
        {
            // Marks the action as still auto-logging-in before asking for input, and callers
            // rethrow afterwards so the failure still propagates.
            action.AutoLoginOngoing = true;
            await RequestNewInputAsync(action, true).ConfigureAwait(false);
        }

        protected override async Task HandleInputAsync(ExternalLoginAction action)
        {
            try
            {
                // Details are fetched only while no token is held; after DiscardToken the next
                // pass fetches them again.
                if (string.IsNullOrEmpty(_provider.Token))
                {
                    // Fetch the values that helps the provider checks possible to re-use cookies and may provide a new RedirectUrl
                    var providerDetails = await FetchProviderDetailsAsync()
                        .ConfigureAwait(false);
                    _provider.RedirectUrl = providerDetails?.RedirectUrl;
                }
            }
            catch (CollectiveFailoverPendingException)
            {
                // A collective failover is about to start — do NOT update any UI state or
                // call RequestNewInputAsync.
                Log.Info("SAML login aborted due to collective failover during provider details fetch.");
                return;
            }
            catch (IOErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                // Without auto login, this catch does not return: the error stays on the action
                // and the pass goes on to the handler and validation steps.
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
                Log.Warn($"Failed to download additional provider details: '{e.Message}'");
                action.ErrorMessage = new ErrorMessage(Resources.DisplayMessages.InternalError);
                await RequestNewInputAsync(action, false).ConfigureAwait(false);
                return;
            }

            // Input arriving while a provider round trip is still pending restarts that round trip
            // through the SAML handler instead of building a new one.
            if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
            {
                // Should show the fetched error message
                await RequestNewInputAsync(action, false).ConfigureAwait(false);
                try
                {
                    // Each Begin call is paired with a CompleteExternalProviderWaitingForUserInput
                    // call on success, failure or cancel.
                    BeginExternalProviderWaitingForUserInput();
                    ((SamlHandler)_providerHandler).Retry(_provider, action.LiveAppInstance);
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"SAML retry failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    await RequestNewInputAsync(action, false).ConfigureAwait(false);
                }

                return;
            }

            bool loginValidated;
            try
            {
                // Validation runs on every pass that does not return earlier: first to learn
                // whether the provider is needed, and again after the provider returns.
                loginValidated = await ValidateLoginAsync(action);
            }
            catch (CollectiveFailoverPendingException)
            {
                // A collective failover is about to start — do NOT update any UI state.
                Log.Info("SAML login aborted due to collective failover during login validation.");
                return;
            }

            // Reached when the controller needs the provider (or validation failed) and no round
            // trip is pending or has just finished.
            if (_providerHandler == null && !loginValidated && !_tryProviderLogin)
            {
                // A validation error such as a failed on-boarding step is shown to the user
                // instead of starting the provider.
                if (action.ErrorMessage?.HasError() == true)
                {
                    await RequestNewInputAsync(action, false).ConfigureAwait(false);
                    return;
                }

                action.LoginInProgress = true;
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, false);

                try
                {
                    BeginExternalProviderWaitingForUserInput();
                    // The callback runs HandleSamlHandlerInputAsync when the provider delivers
                    // input; errors thrown while starting are handled below.
                    await _providerHandler.RenewTokenAsync(async () => {
                        await HandleSamlHandlerInputAsync(action).ConfigureAwait(false);
                    }, action.LiveAppInstance, false, AutoLoginOngoing)
                        .ConfigureAwait(false);
                }
                catch (IOErrorMessageException e)
                {
                    Log.Warn($"SAML login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;

                    // During auto login the action is flagged and the exception is rethrown,
                    // leaving the handler in place.
                    if (AutoLoginOngoing)
                    {
                        action.AutoLoginOngoing = true;
                        await RequestNewInputAsync(action, true).ConfigureAwait(false);
                        throw;
                    }
                    else
                    {
                        CompleteExternalProviderWaitingForUserInput("failure", e.Message);
                        action.LoginInProgress = false;
                        CleanProviderHandler();
                    }
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"SAML login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    CompleteExternalProviderWaitingForUserInput("failure", e.Message);
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }

                // Runs after a successful start as well as after a handled failure, so the UI
                // reflects the waiting or error state.
                await RequestNewInputAsync(action, false).ConfigureAwait(false);
            }
            else if (_tryProviderLogin)
            {
                action.LoginInProgress = false;
                _tryProviderLogin = false;

                // Keeps an error set during validation and only falls back to the generic
                // administrator message when none exists.
                if (action.ErrorMessage?.HasError() != true)
                {
                    action.ErrorMessage = new ErrorMessage(Resources.DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                _provider.DiscardToken(false);

                await RequestNewInputAsync(action, false).ConfigureAwait(false);
            }
        }

        private async Task HandleSamlHandlerInputAsync(ExternalLoginAction action)
        {
            // Set before cleanup so the next pass treats its validation as the final check of the
            // new token.
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CompleteExternalProviderWaitingForUserInput("success", null);
            CleanProviderHandler();
            await RequestNewInputAsync(action).ConfigureAwait(false);
            // Requests another processing pass, which calls HandleInputAsync again with
            // _tryProviderLogin true.
            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Returns true once the controller accepts the login or hands over to on-boarding OTP.
        /// Returns false when the provider is needed or an error was recorded on the action.
        /// </summary>
        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
        {
            try
            {
                await LoginAsync().ConfigureAwait(false);
                await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
                return true;
            }
            catch (HttpSeeOtherException)
            {
                // HttpSeeOtherException means the controller wants the external provider;
                // HandleInputAsync reacts by starting a provider round trip.
                return false;
            }
            catch (OnBoardingOtpException e)
            {
                try
                {
                    // The recursion happens at most once per missing username, because after the
                    // assignment _provider.Username is no longer empty.
                    if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_provider.Username))
                    {
                        // The On-Boarding cookie allows users to skip getting the username from the SAML token (example use case, a SAML Enterprise
                        // provider, that didn't return the username in the token). In those cases, we should request the username from the Response.
                        Log.Info("Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                        _provider.Username = e.Username;
                        return await ValidateLoginAsync(action);
                    }

                    // The OTP seed is stored in the shared LoginData before finishing in the
                    // OnBoardingOtp state.
                    LoginData.OnBoardingOtpSeed = await InitializeOnBoardingOtpSeedAsync().ConfigureAwait(false);

                    await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
                    return true;
                }
                catch (ErrorMessageException inner)
                {
                    action.ErrorMessage = inner.ErrorMessage;
                }
            }
            catch (IOErrorMessageException e)
            {
                // During auto login the error is shown and the exception is rethrown out of
                // HandleInputAsync; otherwise validation just reports false.
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = e.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    await RequestNewInputAsync(action, true).ConfigureAwait(false);
                    
                    throw;
                }

                action.ErrorMessage = e.ErrorMessage;
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
            }

            return false;
        }
    }
}
