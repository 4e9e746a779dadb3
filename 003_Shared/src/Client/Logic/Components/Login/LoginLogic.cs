/*
 * Runs a polled sign-in loop in which each ProcessAsync call first checks a backoff timer. It then
 * collects the result of any running handler task, or builds a handler from the factory for the
 * state of the last result. When preparing a handler does not land on LoggingIn, one auto-login
 * attempt is made before an interactive login task is started. The last result, the current
 * handler and the pending task live in fields between calls. Auto-login cancellation and network
 * address changes arrive as events, and both reset the retry timer.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login;

public class LoginLogic : IAsyncDisposable
{
    private readonly LoginData _loginData;
    private readonly Func<bool> _autoLoginEnabledProvider;
    private readonly LoginHandlerFactory _loginHandlerFactory;
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly bool _isPlap;
    private readonly IActionCenter _actionCenter;
    private readonly SigninTelemetryScope _signinTelemetry;
    /// <summary>
    /// Gates ProcessAsync, which returns false at once while the timer is not due. It is started
    /// before each handler preparation and reset after a LoggingIn preparation or after a new login
    /// task is launched.
    /// </summary>
    private readonly RetryTimer _loginRetryTimer = new RetryTimerIncreasing(1, 30);

    /// <summary>
    /// True until the first auto-login attempt. TryAutoLoginAsync sets it back to true only when an
    /// IOErrorMessageException arrives without cancellation, so the attempt repeats on a later
    /// poll.
    /// </summary>
    private bool _retryAutoLogin = true;
    /// <summary>
    /// Set once by the cancellation event and never cleared. It stops further auto-login attempts
    /// everywhere except PLAP mode.
    /// </summary>
    private bool _autoLoginCancelled;

    public LoginLogic(
        LoginHandlerFactory loginHandlerFactory,
        IControllerLoginApi controllerLoginApi,
        LoginData loginData,
        IActionCenter actionCenter,
        SigninTelemetryScope signinTelemetry,
        Func<bool> autoLoginEnabledProvider,
        bool isPlap)
    {
        _loginData = loginData;
        _autoLoginEnabledProvider = autoLoginEnabledProvider;
        _loginHandlerFactory = loginHandlerFactory;
        _controllerLoginApi = controllerLoginApi;
        _actionCenter = actionCenter;
        _signinTelemetry = signinTelemetry;
        _isPlap = isPlap;

        _actionCenter.OnAutoLoginCancelledAsync += HandleAutoLoginCancelledAsync;
        NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
    }

    public async ValueTask DisposeAsync()
    {
        _actionCenter.OnAutoLoginCancelledAsync -= HandleAutoLoginCancelledAsync;
        NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;

        _controllerLoginApi.CleanUp();
        if (_handler != null)
        {
            await _handler.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Last collected handler result. Its LoginState chooses the next step in ProcessAsync and
    /// PrepareNextTaskAsync.
    /// </summary>
    private LoginHandlerResult _loginResult;
    private ILoginHandler _handler;
    /// <summary>
    /// Non-null while a handler task is outstanding. ProcessAsync only polls it and never awaits an
    /// unfinished one.
    /// </summary>
    private Task<LoginHandlerResult> _loginTask;

    /// <summary>
    /// Returns true only when login has reached LoggingIn: from a collected result, from a
    /// preparation that sees LoggingIn, or from a successful auto-login. Otherwise it returns false
    /// and the caller polls again later.
    /// </summary>
    public async Task<bool> ProcessAsync(
        ErrorMessage logoutErrorMessage,
        bool removeCredentialsOnLogout,
        Time currentTime)
    {
        if (!_loginRetryTimer.IsDue(currentTime))
        {
            return false;
        }

        if (_loginTask != null)
        {
            try
            {
                // Awaiting is reached only for a finished task, so this never blocks the poll. A
                // cancelled task surfaces here as TaskCanceledException, and any other exception
                // propagates to the caller.
                if (!_loginTask.IsCompleted)
                {
                    return false;
                }

                _loginResult = await _loginTask;
                _loginTask = null;
            }
            catch (TaskCanceledException)
            {
                _loginTask = null;
                _signinTelemetry.RecordLoginResult(SigninResult.Cancelled);
                return false;
            }

            if (_loginResult == null)
            {
                _signinTelemetry.RecordLoginResult(SigninResult.Failed, "login task completed without a result");
                return false;
            }

            _signinTelemetry.RecordLoginResult(_loginResult);
            return _loginResult.LoginState == LoginState.LoggingIn;
        }

        // Hands the next step to the current handler. A null handler leaves _loginTask null, so
        // later polls come back to this branch.
        if (_loginResult?.LoginState == LoginState.NeedsProcessing)
        {
            _loginTask = _handler?.ProcessAsync();
            return false;
        }

        // Refuse to use stored credentials in PLAP mode.
        _loginData.UseStoredCredentials = _isPlap ? false : !removeCredentialsOnLogout;
        _loginRetryTimer.Start(currentTime);
        if (await PrepareNextTaskAsync(_loginData).ConfigureAwait(false))
        {
            _loginRetryTimer.ResetToDefault();
            return true;
        }

        ErrorMessage autoLoginError = null;
        if ((_retryAutoLogin && !_autoLoginCancelled) || _isPlap)
        {
            _retryAutoLogin = false;
            (bool autoLoginSuccess, ErrorMessage autoLoginErrorMessage) = await TryAutoLoginAsync().ConfigureAwait(false);

            if (autoLoginSuccess)
            {
                return true;
            }

            autoLoginError = autoLoginErrorMessage;
        }

        // An auto-login that threw and re-armed the retry waits for the timer instead of falling
        // through to interactive login.
        if (_retryAutoLogin && !_autoLoginCancelled)
        {
            _loginRetryTimer.Start(currentTime);
            return false;
        }

        // An auto-login error takes precedence over the error from the last handler result.
        var error = autoLoginError ?? _loginResult?.ErrorMessage;
        await _actionCenter.CleanUpAsync().ConfigureAwait(false);
        _loginRetryTimer.ResetToDefault();
        // The result of this task is collected on a later ProcessAsync call.
        _loginTask = StartNewLoginTaskAsync(error, logoutErrorMessage);

        return false;
    }

    /// <summary>
    /// Returns true without changes when the last state is LoggingIn. Otherwise it disposes the old
    /// handler and creates one for the next state, which defaults to Login when there is no result
    /// yet.
    /// </summary>
    private async Task<bool> PrepareNextTaskAsync(LoginData loginData)
    {
        var nextState = _loginResult?.LoginState ?? LoginState.Login;
        if (nextState == LoginState.LoggingIn)
        {
            return true;// Exit if state is handled in ProcessAsync
        }

        if (_handler != null)
        {
            await _handler.DisposeAsync().ConfigureAwait(false);
        }

        _handler = await GetHandlerAsync(loginData, nextState).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// A null handler yields a task that completes with null, which ProcessAsync records as a
    /// failure. PLAP mode calls the parameterless StartAsync, so no error messages are passed.
    /// </summary>
    private Task<LoginHandlerResult> StartNewLoginTaskAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage) =>
        !_isPlap
            ? _handler?.StartAsync(errorMessage, logoutErrorMessage) ?? Task.FromResult<LoginHandlerResult>(null)
            : _handler?.StartAsync() ?? Task.FromResult<LoginHandlerResult>(null);

    /// <summary>
    /// Returns true only when the handler reports success together with a LoggingIn state. A
    /// success in any other state returns false with no error, and a failure passes on the error
    /// from the handler result.
    /// </summary>
    private async Task<(bool, ErrorMessage)> TryAutoLoginAsync()
    {
        ErrorMessage errorMessage = null;
        try
        {
            var (autoLoginSuccess, autoLoginResult) =
                await (_handler == null ? Task.FromResult((false, (LoginHandlerResult)null)) : _handler.AutoLoginAsync(_autoLoginEnabledProvider()));
            if (autoLoginSuccess)
            {
                if (autoLoginResult is { LoginState: LoginState.LoggingIn })
                {
                    return (true, errorMessage);
                }

                if (autoLoginResult is { LoginState: LoginState.Login })
                {
                    return (false, errorMessage);
                }
            }
            else
            {
                errorMessage = autoLoginResult?.ErrorMessage;
            }
        }
        catch (IOErrorMessageException ex)
        {
            // The error is kept for display, and unless cancellation has already happened, the
            // retry flag is re-armed.
            errorMessage = ex.ErrorMessage;
            if (!_autoLoginCancelled)
            {
                Log.Warn("Autologin failed due to " + ex.Message + ". Will Retry.");
                _retryAutoLogin = true;
            }
        }

        return (false, errorMessage);
    }

    private async Task<ILoginHandler> GetHandlerAsync(LoginData loginData, LoginState newState) =>
        newState switch
        {
            LoginState.Login => _loginHandlerFactory.CreateFromProvider(loginData),
            LoginState.OnBoardingOtp => await _loginHandlerFactory.CreateOnBoardingOtpLoginHandlerAsync(loginData)
                .ConfigureAwait(false),
            _ => null
        };

    /// <summary>
    /// Runs its cleanup only once. The handler is disposed and nulled so that the next preparation
    /// creates a fresh one.
    /// </summary>
    private async Task HandleAutoLoginCancelledAsync()
    {
        if (_autoLoginCancelled)
        {
            return;
        }

        _autoLoginCancelled = true;

        await _actionCenter.CleanUpAsync().ConfigureAwait(false);
        _controllerLoginApi.CleanUp();
        _signinTelemetry.RecordLoginResult(SigninResult.Cancelled);

        if (_handler != null)
        {
            await _handler.DisposeAsync().ConfigureAwait(false);
        }

        _handler = null;
        _loginRetryTimer.ResetToDefault();
    }

    /// <summary>
    /// Any network address change resets the login retry timer to its default.
    /// </summary>
    private void HandleNetworkAddressChanged(object sender, EventArgs eventArgs)
    {
        _loginRetryTimer.ResetToDefault();
    }
}
