using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.App;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// OTP over push.
/// </summary>
public class OnboardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
{
    /// <summary>
    /// Current task for Push.
    /// </summary>
    private PushOtpTask? _pushTask;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="actionCenter"></param>
    /// <param name="appSettings"></param>
    /// <param name="controllerLoginApi"></param>
    /// <param name="loginData"></param>
    public OnboardingOtpPushLoginHandler(IActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi, LoginData loginData, SigninTelemetryScope signinTelemetry)
        : base(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
    {
    }

    /// <inheritdoc />
    // Skipping auto-login for push OTP as the user must "touch" the notification before getting a token.
    protected override Task<bool> CanAutoLoginAsync(bool allowAutoLogin) => Task.FromResult(false);

    /// <inheritdoc />
    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
        // Do nothing.
    }

    /// <inheritdoc />
    protected override Task CleanUpAsync(OnBoardingOtpAction action)
    {
        // Cancel Push task.
        if (_pushTask != null)
        {
            // Only the flag is set; the running request ends through the cancel check passed to
            // the login call, not through this method.
            _pushTask.Canceled = true;
        }
        _pushTask = null;

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    protected override async Task HandleCancelAsync(OnBoardingOtpAction action)
    {
        Log.Info("Cancelling on-boarding with Push.");

        // Trigger controller transport cancellation.
        // This calls cancel on the actual HTTP endpoint, if we are currently doing a request.
        LoginApi.CleanUp();

        // A null task means the push has already ended or been handed off, so only the login state
        // is finished without asking for new input.
        if (_pushTask != null)
        {
            // Cancel Push task.
            _pushTask.Canceled = true;
            _pushTask = null;

            // Stop using OTP over Push.
            action.WaitingPush = false;

            await RequestNewInputAsync(action).ConfigureAwait(false);
        }

        await FinishAsync(LoginState.Login).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
    {
        // The placeholder is removed rather than filled in; with no configured message the default
        // push text is shown.
        action.Message = LoginData.OnBoardingOtpMessage?.Replace("%RADIUS_MESSAGE%", string.Empty) ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
        action.Username = LoginData.OnBoardingUsername;
        action.Push = true;
        action.WaitingPush = true;

        // The MFA wait is started before the push task so that the wait is already open if the
        // task finishes at once.
        BeginMfaWaitingForUserInput();
        StartOtpTask();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts the login submission with OTP over push in the background.
    /// </summary>
    private void StartOtpTask()
    {
        var pushTask = new PushOtpTask();
        pushTask.Task = Task.Run(async () =>
        {
            try
            {
                // The "push" submission stays open until the phone approves, fails or the cancel
                // check returns true; the callback reads the flag live, so setting Canceled later
                // still stops it.
                await LoginApi
                    .LoginWithOnBoardingOtpAsync(LoginData, "push", () => pushTask.Canceled);
            }
            finally
            {
                // When the submission has ended, continue with the login.
                if (!pushTask.Canceled)
                {
                    pushTask.HasResult = true;
                    RequireProcessing();
                }
            }
        });

        // Assigned after Task.Run, so a very fast finish can call RequireProcessing before
        // _pushTask points at this task.
        _pushTask = pushTask;
    }

    /// <inheritdoc />
    protected override async Task HandleInputAsync(OnBoardingOtpAction action)
    {
        if (_pushTask == null)
        {
            // If the user presses the button without an active task, try it again.
            StartOtpTask();
            action.WaitingPush = true;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // Reached when the user acts while the push submission is still running; the screen is
        // shown again and the background task keeps waiting.
        if (_pushTask != null && !_pushTask.HasResult)
        {
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // We can only be in this flow if the push submission has ended
        // and we are about to finish the login.
        action.WaitingPush = false;

        try
        {
            // Awaiting rethrows whatever the submission threw, so the catch blocks below map it to
            // a message; a task that finished without error falls straight through to finishing
            // the login.
            if (_pushTask?.Task != null)
            {
                // Await the Push task, if it has failed, an exception will be thrown.
                // This exception is often a generic / default error message, which should be made clear to the user.
                await _pushTask.Task.ConfigureAwait(false);
            }

            try
            {
                await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            }
            catch (ErrorMessageException loginException)
            {
                // An error raised while finishing goes back to the login screen, while the same
                // exception type thrown by the push task stays on this screen.
                await GoBackToLoginAsync(loginException.ErrorMessage).ConfigureAwait(false);
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            // Abort this login silently.
            Log.Info("Onboarding OTP push login aborted due to collective failover during login finalization.");
        }
        catch (ErrorMessageException ex)
        {
            // The error stays on the same screen with the button shown again; since _pushTask is
            // cleared in finally, pressing it starts a new push.
            action.ErrorMessage = ex.ErrorMessage;
            action.ExtraErrorMessage = ex.ExtraErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
        catch (HttpPreconditionFailedException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingFailedError)).ConfigureAwait(false);
        }
        catch (OnBoardingLoginException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed)).ConfigureAwait(false);
        }
        catch (NoEntitlementException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.NoEntitlementToken)).ConfigureAwait(false);
        }
        finally
        {
            // Cleared on every path, so the next user input with no task starts a fresh push
            // submission.
            _pushTask = null;
        }
    }

    /// <summary>
    /// Return back to login.
    /// </summary>
    private async Task GoBackToLoginAsync(ErrorMessage error)
    {
        LoginApi.CleanUp();

        await FinishAsync(new LoginHandlerResult(LoginState.Login, error)).ConfigureAwait(false);
    }
}
