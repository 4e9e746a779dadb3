/*
 * Handles an onboarding step in which the user types a one-time code: it sends the code to the
 * login API and finishes with LoggingIn on success, or with Login on errors that end onboarding.
 * Errors the user can correct keep the handler open. In that case the action is republished with
 * the error texts, and these are cleared before the next round. A RADIUS reinitialization request
 * also fetches a new OTP seed before asking again. Auto-login is never offered.
 */
using System;
using System.Net.Http;
using System.Numerics;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login.Handler;

public class OnboardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
{
    public OnboardingOtpLoginHandler(IActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi, LoginData loginData, SigninTelemetryScope signinTelemetry) : base(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
    {
    }

    protected override Task<bool> CanAutoLoginAsync(bool allowAutoLogin)
    {
        return Task.FromResult(result: false);
    }

    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
        // Only the extra error is cleared here, because the base class clears ErrorMessage itself.
        action.ExtraErrorMessage = null;
    }

    protected override Task HandleCancelAsync(OnBoardingOtpAction action)
    {
        return FinishAsync(LoginState.Login);
    }

    protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
    {
        // The default message applies unless the configured message is non-empty. In that case its
        // RADIUS placeholder is filled from the current seed, and the seed, when present, then
        // adds its own defaults to the action.
        string text = DisplayMessages.DefaultOnBoardingOtpMessage;
        if (!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage))
        {
            text = RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage, LoginData.OnBoardingOtpSeed);
        }

        action.Message = text;
        action.Username = LoginData.OnBoardingUsername;
        LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
        return Task.CompletedTask;
    }

    protected override async Task HandleInputAsync(OnBoardingOtpAction action)
    {
        // A missing code is sent as an empty string.
        if (action.Otp == null)
        {
            action.Otp = "";
        }

        try
        {
            // The cancel callback passed here always returns false.
            await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, action.Otp, () => false);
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
        catch (CollectiveFailoverPendingException)
        {
            // The failover case is only logged, and no result is set and no input is requested
            // here.
            Log.Info("Onboarding OTP login aborted due to collective failover during login finalization.");
        }
        catch (ErrorMessageException ex)
        {
            // The API's error and extra error are shown on the same prompt, and the handler stays
            // open for another attempt.
            action.ErrorMessage = ex.ErrorMessage;
            action.ExtraErrorMessage = ex.ExtraErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (OnBoardingLoginException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed)).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (HttpPreconditionFailedException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingFailedError)).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (RadiusReinitializeException ex)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
            action.ExtraErrorMessage = new ErrorMessage(ex.ExtraMessage);
            try
            {
                // If fetching a new seed fails with an ErrorMessageException, the previous seed
                // stays in LoginData and the prompt is shown again anyway.
                LoginData.OnBoardingOtpSeed = await InitializeOnBoardingOtpSeedAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (ErrorMessageException)
            {
            }

            await RequestNewInputAsync(action).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (NoEntitlementException)
        {
            await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.NoEntitlementToken)).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    private Task GoBackToLoginAsync(ErrorMessage error)
    {
        return FinishAsync(new LoginHandlerResult(LoginState.Login, error));
    }
}
