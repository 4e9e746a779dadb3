/*
 * Runs one login step around a single action object of type T that the UI fills in. The handler
 * publishes the action through the action center, waits on a TaskCompletionSource, and returns a
 * LoginHandlerResult once user input, cancellation or a subclass decision sets it. StartAsync
 * subscribes to the action's input and cancel events and waits for the first result. User input
 * yields NeedsProcessing, after which ProcessAsync runs the subclass's HandleInputAsync inside a
 * telemetry attempt. AutoLoginAsync runs the same HandleInputAsync without first prompting the
 * user. FinishAsync ends the step: it unsubscribes, cleans up, withdraws the UI request and sets
 * the result, and because every result goes through TrySetResult, the first one set on a
 * completion source wins.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;
using Shared.FIDO2;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Telemetry;
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// T needs a parameterless constructor because each handler creates and owns its own action
/// instance.
/// </summary>
public abstract class LoginHandler<T> : ILoginHandler, IAsyncDisposable
    where T : class, ILoginAction, new()
{
    public async Task<(bool autoLoginInitiated, LoginHandlerResult result)> AutoLoginAsync(bool allowAutoLogin)
    {
        LoginHandlerResult? loginResult = null;
        if (!await CanAutoLoginAsync(allowAutoLogin).ConfigureAwait(false))
        {
            Log.Debug("Autologin not possible");
            // On this path, and on the cancellation path below, the result element is null and
            // only the flag carries information.
            return (false, loginResult!);
        }

        // While this flag is set, RequestNewInputAsync drops every non-authenticating request, so
        // HandleInputAsync cannot bring up the prompt during the silent attempt. The finally block
        // clears the flag even if the attempt throws.
        AutoLoginOngoing = true;
        await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
        // The action is shown only in its authenticating state, which passes the AutoLoginOngoing
        // check.
        await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
        try
        {
            await _signinTelemetry.RunAttemptAsync(SigninTrigger.Auto, _loginData, () => HandleInputAsync(_consumerLoginAction)).ConfigureAwait(false);
        }
        finally
        {
            AutoLoginOngoing = false;
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);
        }

        // HandleInputAsync returned without setting a result, so the attempt is reported as a
        // return to Login with whatever error the action now carries. That result is also recorded
        // if a telemetry sign-in is still open.
        if (!_taskSource.Task.IsCompleted)
        {
            Log.Debug("Task could not complete on autologin");
            loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
            CompleteOpenAttemptIfNeeded(_consumerLoginAction, loginResult);
            return (false, loginResult);
        }

        try
        {
            // Unlike ProcessAsync, this does not replace the completion source, so it reads the
            // one created in the constructor or by the last ProcessAsync.
            loginResult = await _taskSource.Task;
            Log.Debug($"Task completed on autologin with next state '{loginResult}'");
            _signinTelemetry.RecordLoginResult(loginResult);
            // A subclass that calls FinishAsync(LoggingIn) gives (true, LoggingIn). One that only
            // calls RequireProcessing gives (false, NeedsProcessing).
            return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
        }
        catch (TaskCanceledException)
        {
            return (false, loginResult!);
        }
    }

    /// <summary>
    /// The returned task completes when the user submits (NeedsProcessing), chooses to go back or
    /// cancels, or the handler finishes. The logout error is cleared only after the request has
    /// gone out carrying it, so later requests for this action do not carry it.
    /// </summary>
    public async Task<LoginHandlerResult> StartAsync()
    {
        await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
        _consumerLoginAction.OnUserInputAsync += HandleLoginActionInputAsync;
        _consumerLoginAction.OnCancelAsync += HandleLoginActionCancelAsync;
        await RequestNewInputAsync(_consumerLoginAction).ConfigureAwait(false);
        _consumerLoginAction.LogoutErrorMessage = null;
        return await _taskSource.Task.ConfigureAwait(false);
    }

    public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage? logoutErrorMessage = null)
    {
        Log.Info($"User input required for '{GetType().Name}'.");
        _consumerLoginAction.ErrorMessage = errorMessage;
        _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;

        return StartAsync();
    }

    /// <summary>
    /// Each round gets a new completion source, so the NeedsProcessing result of the previous round
    /// cannot satisfy this one. If HandleInputAsync returns without a result, the final await keeps
    /// waiting until a later RequireProcessing or FinishAsync sets one.
    /// </summary>
    public async Task<LoginHandlerResult> ProcessAsync()
    {
        RemoveErrorMessagesInternal(_consumerLoginAction);
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        await _signinTelemetry.RunAttemptAsync(SigninTrigger.User, _loginData, () => HandleInputAsync(_consumerLoginAction)).ConfigureAwait(false);
        CompleteOpenAttemptIfNeeded(_consumerLoginAction);
        if (_taskSource.Task.IsCompletedSuccessfully)
        {
            var loginResult = await _taskSource.Task.ConfigureAwait(false);
            _signinTelemetry.RecordLoginResult(loginResult);
        }

        return await _taskSource.Task;
    }

    /// <summary>
    /// Handler for the action's user-input event. GoToLogin is recorded as a cancelled sign-in and
    /// finishes with Login. Otherwise the prompt switches to authenticating and the pending result
    /// becomes NeedsProcessing, which hands control back to whoever awaits StartAsync or
    /// ProcessAsync.
    /// </summary>
    private async Task HandleLoginActionInputAsync()
    {
        if (_consumerLoginAction.GoToLogin)
        {
            _signinTelemetry.RecordLoginResult(SigninResult.Cancelled, null);
            await FinishAsync(LoginState.Login).ConfigureAwait(false);
            return;
        }

        Log.Debug("Process new action data");

        _signinTelemetry.CompleteMfaWaitingForUserInput();
        await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
        RequireProcessing();
    }

    /// <summary>
    /// TrySetResult makes this a no-op when a result is already set, for example after FinishAsync.
    /// </summary>
    protected void RequireProcessing()
    {
        _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
    }

    protected void BeginExternalProviderWaitingForUserInput()
    {
        _signinTelemetry.BeginExternalProviderWaitingForUserInput();
    }

    protected Task<TResult> RunExternalProviderWaitingForUserInputAsync<TResult>(Func<Task<TResult>> action)
    {
        return _signinTelemetry.RunExternalProviderWaitingForUserInputAsync(action);
    }

    protected void BeginMfaWaitingForUserInput()
    {
        _signinTelemetry.BeginMfaWaitingForUserInput();
    }

    protected void CompleteExternalProviderWaitingForUserInput(string result, string? errorDescription = null)
    {
        _signinTelemetry.CompleteExternalProviderWaitingForUserInput(result, errorDescription);
    }

    protected void CompleteSignin(SigninResult result)
    {
        _signinTelemetry.RecordLoginResult(result, null);
    }

    private async Task HandleLoginActionCancelAsync()
    {
        Log.Debug("Process cancel for action");

        _signinTelemetry.CompleteMfaWaitingForUserInput();
        await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
        await HandleCancelAsync(_consumerLoginAction).ConfigureAwait(false);
    }

    /// <summary>
    /// Finishing with Setup still runs cleanup and withdraws the UI request when a result already
    /// exists; in that case the Setup result itself is ignored.
    /// </summary>
    public virtual async ValueTask DisposeAsync()
    {
        await FinishAsync(LoginState.Setup).ConfigureAwait(false);
    }

    protected Task FinishAsync(LoginState state)
    {
        return FinishAsync(new LoginHandlerResult(state));
    }

    /// <summary>
    /// Unsubscribing first keeps UI events from reaching a finished handler. The result is set
    /// last, so a waiting caller resumes only after cleanup and removal of the request.
    /// </summary>
    protected async Task FinishAsync(LoginHandlerResult result)
    {
        Log.Debug($"Finish handler with new state '{result.LoginState}'");

        _consumerLoginAction.OnUserInputAsync -= HandleLoginActionInputAsync;
        _consumerLoginAction.OnCancelAsync -= HandleLoginActionCancelAsync;

        await CleanUpAsync(_consumerLoginAction).ConfigureAwait(false);
        await ActionCenter.RemoveRequestAsync(_consumerLoginAction, true).ConfigureAwait(false);
        _taskSource.TrySetResult(result);
    }

    protected virtual Task CleanUpAsync(T action)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// A non-authenticating request for an OnBoardingOtpAction starts the telemetry timer for MFA
    /// user input. HandleLoginActionInputAsync and HandleLoginActionCancelAsync stop that timer.
    /// </summary>
    protected async Task RequestNewInputAsync(T action, bool authenticating = false)
    {
        if (AutoLoginOngoing && authenticating == false)
        {
            Log.Debug("No action data requested because autostart is ongoing");
            return;
        }

        Log.Debug($"Request new data for action '{action.PrintClassName()}'");

        action.Authenticating = authenticating;
        if (action is OnBoardingOtpAction && authenticating == false)
        {
            _signinTelemetry.BeginMfaWaitingForUserInput();
        }

        await ActionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private void RemoveErrorMessagesInternal(T action)
    {
        action.ErrorMessage = null;
        RemoveErrorMessages(action);
    }

    /// <summary>
    /// An explicit result is recorded as given. Without one, a failure is recorded only when no
    /// result is set yet, the action is not an OnBoardingOtpAction, and the action shows an error.
    /// </summary>
    private void CompleteOpenAttemptIfNeeded(T action, LoginHandlerResult? result = null)
    {
        if (!_signinTelemetry.HasActiveSignin)
        {
            return;
        }

        if (result is not null)
        {
            _signinTelemetry.RecordLoginResult(result);
            return;
        }

        if (_taskSource.Task.IsCompleted)
        {
            return;
        }

        if (action is OnBoardingOtpAction)
        {
            return;
        }

        if (action.ErrorMessage?.HasError() == true)
        {
            _signinTelemetry.RecordLoginResult(SigninResult.Failed, action.ErrorMessage.Message);
        }
    }

    protected abstract Task<bool> CanAutoLoginAsync(bool allowAutoLogin);

    protected abstract Task HandleInputAsync(T action);

    protected abstract Task HandleCancelAsync(T action);

    protected abstract Task DefaultActionDataAsync(T action);

    protected abstract void RemoveErrorMessages(T action);

    protected LoginHandler(IActionCenter actionCenter, LoginData loginData, SigninTelemetryScope signinTelemetry)
    {
        _loginData = loginData;
        _signinTelemetry = signinTelemetry;
        ActionCenter = actionCenter;
        _consumerLoginAction =  new T();
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
    }

    private readonly LoginData _loginData;
    private readonly SigninTelemetryScope _signinTelemetry;
    protected readonly IActionCenter ActionCenter;
    private readonly T _consumerLoginAction;
    /// <summary>
    /// ProcessAsync replaces this on every round, and all other code uses whichever instance is
    /// current.
    /// </summary>
    private TaskCompletionSource<LoginHandlerResult> _taskSource;
    /// <summary>
    /// Set in AutoLoginAsync from just before the action is defaulted until HandleInputAsync
    /// returns.
    /// </summary>
    protected bool AutoLoginOngoing;
}

/// <summary>
/// Immutable pair of the next login state and an optional error, which stays null unless it is
/// passed in.
/// </summary>
public class LoginHandlerResult(LoginState loginState, ErrorMessage? errorMessage = null)
{
    public LoginState LoginState { get; } = loginState;

    public ErrorMessage? ErrorMessage { get; } = errorMessage;
}
