/*
 * Handles an onboarding OTP step whose seed is a FIDO2 challenge by driving a Fido2Handler and
 * turning its state changes into UI updates and a final result. The first HandleInputAsync pass
 * starts the authenticator ceremony and returns without a result. Later state changes update the
 * action, and on success LoginWithOtpAsync sends the authenticator result to the login API and
 * then calls RequireProcessing. The next HandleInputAsync pass, with the device idle and no login
 * running, uses _backToLoginError and the Fido2 status to finish with Login or LoggingIn, then
 * resets the device state. Auto-login is never offered.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login.Handler;

public class OnboardingOtpFido2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
{
    /// <summary>
    /// Error collected by a state change or by the login call. The next deciding HandleInputAsync
    /// pass returns to login with it.
    /// </summary>
    private ErrorMessage? _backToLoginError;
    /// <summary>
    /// True while LoginWithOtpAsync is awaiting the API, so HandleInputAsync does not decide the
    /// outcome early.
    /// </summary>
    private bool _loginOngoing;
    /// <summary>
    /// Receives Fido2 state updates; it is null before the ceremony starts and after cleanup, and
    /// state changes are ignored while it is null.
    /// </summary>
    private OnBoardingOtpAction? _action;
    private readonly Fido2Handler _fido2Handler;

    private OnboardingOtpFido2LoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi, Fido2Handler fido2Handler, LoginData loginData, SigninTelemetryScope signinTelemetry) : base(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
    {
        _fido2Handler = fido2Handler;
    }

    /// <summary>
    /// Construction goes through this factory so the Fido2Handler is reset before the handler is
    /// used.
    /// </summary>
    public static async Task<OnboardingOtpFido2LoginHandler> CreateAsync(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi, Fido2Handler fido2Handler, LoginData loginData, SigninTelemetryScope signinTelemetry)
    {
        var value = new OnboardingOtpFido2LoginHandler(actionCenter, appSettings, controllerLoginApi, fido2Handler, loginData, signinTelemetry);
        await value._fido2Handler.ResetAsync().ConfigureAwait(continueOnCapturedContext: false);
        return value;
    }

    protected override Task<bool> CanAutoLoginAsync(bool allowAutoLogin)
    {
        return Task.FromResult(result: false);
    }

    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
    }

    protected override async Task CleanUpAsync(OnBoardingOtpAction action)
    {
        await _fido2Handler.CleanUpAsync().ConfigureAwait(continueOnCapturedContext: false);
        _action = null;
    }

    protected override async Task HandleCancelAsync(OnBoardingOtpAction action)
    {
        Log.Info("Cancelling on-boarding with FIDO2.");
        await _fido2Handler.CleanUpAsync().ConfigureAwait(continueOnCapturedContext: false);
        await FinishAsync(LoginState.Login).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// The message falls back to the default push message. Only when IsNull() reports true is the
    /// action marked NotSupported with the unsupported-platform error, and HandleInputAsync then
    /// returns at once on every pass.
    /// </summary>
    protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
    {
        action.Message = base.LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
        action.Username = base.LoginData.OnBoardingUsername;
        action.FIDO2 = true;
        if (!_fido2Handler.IsNull())
        {
            return Task.CompletedTask;
        }

        action.NotSupported = _fido2Handler.IsNull();
        action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2UnsupportedPlatform);
        return Task.CompletedTask;
    }

    private async Task StartOtpTaskAsync(OnBoardingOtpAction action)
    {
        // Returns without starting anything unless the current seed is a FIDO2Otp.
        if (base.LoginData.OnBoardingOtpSeed is not FIDO2Otp fido2Otp)
        {
            return;
        }

        _action = action;
        await _fido2Handler.InitiateAsync(fido2Otp).ConfigureAwait(continueOnCapturedContext: false);
        _fido2Handler.OnStateChangeAsync += HandleFido2StateChangeAsync;
    }

    private async Task HandleFido2StateChangeAsync()
    {
        if (_action == null)
        {
            return;
        }

        // The PIN flag is cleared on every change and set again only for PinRequired, which also
        // drops any earlier error so the PIN prompt appears on its own.
        _action.FIDO2PinRequired = false;
        switch (_fido2Handler.Status)
        {
            case Fido2Status.PinRequired:
                _action.FIDO2PinRequired = true;
                _action.ErrorMessage = null;
                break;
            case Fido2Status.Error:
                // The error is only stored here; the next deciding HandleInputAsync pass acts on
                // it.
                _backToLoginError = new ErrorMessage(_fido2Handler.Error.Item1);
                break;
            case Fido2Status.Success:
                // This is awaited inside the event handler, so the action is republished below
                // only after the login call and RequireProcessing have run.
                await LoginWithOtpAsync().ConfigureAwait(continueOnCapturedContext: false);
                break;
            case Fido2Status.WaitingForAuthenticator:
                // While the handler waits for the authenticator, a non-empty error text is shown
                // without ending the ceremony.
                if (!string.IsNullOrEmpty(_fido2Handler.Error.Item1))
                {
                    _action.ErrorMessage = new ErrorMessage(_fido2Handler.Error.Item1);
                }

                break;
        }

        // Republishing as a non-authenticating request also makes the base class call
        // BeginMfaWaitingForUserInput again for this action type.
        await RequestNewInputAsync(_action).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// API exceptions become _backToLoginError, except a pending collective failover, which is only
    /// logged and leaves no error. The finally block clears _loginOngoing before RequireProcessing,
    /// so that flag cannot block the pass that follows.
    /// </summary>
    private async Task LoginWithOtpAsync()
    {
        _loginOngoing = true;
        try
        {
            if (_fido2Handler.Result != null)
            {
                await base.LoginApi.LoginWithOnBoardingOtpAsync(base.LoginData, _fido2Handler.Result, _fido2Handler.IsCanceled);
            }
        }
        catch (NoEntitlementException)
        {
            _backToLoginError = new ErrorMessage(DisplayMessages.NoEntitlementToken);
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("Onboarding OTP FIDO2 login aborted due to collective failover during login finalization.");
        }
        catch (ErrorMessageException ex)
        {
            _backToLoginError = new ErrorMessage(ex.Message);
        }
        catch (OnBoardingLoginException)
        {
            _backToLoginError = new ErrorMessage(DisplayMessages.OnBoardingLoginFailed);
        }
        finally
        {
            _loginOngoing = false;
            RequireProcessing();
        }
    }

    private Task GoBackToLoginAsync(ErrorMessage error)
    {
        return FinishAsync(new LoginHandlerResult(LoginState.Login, error));
    }

    protected override async Task HandleInputAsync(OnBoardingOtpAction action)
    {
        // The PIN entered in the UI is passed to the Fido2 handler on every pass.
        _fido2Handler.Pin = action.Fido2Pin;
        if (_fido2Handler.IsNull())
        {
            return;
        }

        // An idle or cancelled ceremony is started again: the prompt is republished in its input
        // state and the round ends without a result.
        if (_fido2Handler.Status == Fido2Status.Inactive || _fido2Handler.IsCanceled())
        {
            await RequestNewInputAsync(action).ConfigureAwait(continueOnCapturedContext: false);
            await StartOtpTaskAsync(action).ConfigureAwait(continueOnCapturedContext: false);
            return;
        }

        // Nothing is decided while the authenticator or the login call is still busy.
        if (_fido2Handler.IsActive() || _loginOngoing)
        {
            return;
        }

        if (_backToLoginError != null)
        {
            await GoBackToLoginAsync(_backToLoginError).ConfigureAwait(continueOnCapturedContext: false);
        }
        else if (_fido2Handler.Status != Fido2Status.Success)
        {
            // If the ceremony did not succeed and no error is stored, the handler's error text is
            // used, or the internal FIDO2 error when that text is null.
            await GoBackToLoginAsync(new ErrorMessage(_fido2Handler.Error.Item1 ?? DisplayMessages.FIDO2InternalError)).ConfigureAwait(continueOnCapturedContext: false);
        }
        else
        {
            try
            {
                // An ErrorMessageException thrown while finishing turns the LoggingIn outcome into
                // a return to login with that error.
                await FinishAsync(LoginState.LoggingIn).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (ErrorMessageException ex)
            {
                await GoBackToLoginAsync(ex.ErrorMessage).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        // Runs after every deciding pass, so a later attempt starts with an inactive handler, no
        // stored error and an empty PIN.
        await _fido2Handler.ResetAsync().ConfigureAwait(continueOnCapturedContext: false);
        _backToLoginError = null;
        action.Fido2Pin = null;
    }
}
