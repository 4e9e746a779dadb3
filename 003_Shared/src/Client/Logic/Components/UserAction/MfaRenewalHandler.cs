/*
 * Renews MFA during a session by asking the user for an OTP and validating it against the
 * on-boarding endpoint of the lifecycle logic. ConsumeAsync stores the renewal callbacks. If an
 * earlier OTP and a non-push seed are still held, it tries that OTP first; otherwise it requests a
 * fullscreen OtpAction. InitiateActionAsync then sets up the seed, and ValidateOtpAsync checks the
 * typed OTP and passes the response to the done callback. The fields carry state between these
 * calls, and CleanUp clears part of it.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Handler for in-session OTP renewal.
/// </summary>
public class MfaRenewalHandler(UserActionLifeCycleLogic logic) : OtpRemedyHandler(logic)
{
    /// <summary>
    /// Seed from the last initialization, used to validate both typed and cached OTPs.
    /// </summary>
    private IOtpSeed? _renewalOtpSeed;
    /// <summary>
    /// Replaced by every renewal consumable, including one that ends through the cached OTP.
    /// </summary>
    private Func<PostAuthenticationResponse, Task>? _renewalDoneAsync;
    private Action? _needNewCredentials;
    private Action? _logoutOnInitializeFailed;
    private Func<Task>? _triggerCollectiveFailoverAsync;
    /// <summary>
    /// Last OTP the user typed. It outlives a renewal only when validation was canceled or threw,
    /// because every other path ends in CleanUp.
    /// </summary>
    private string? _cachedOtp;

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is RenewalMfaConsumable renewal)
        {
            _renewalDoneAsync = renewal.DoneAsync;

            // Reuse needs both a cached OTP and a stored seed, and never applies to a push seed.
            if (_cachedOtp is not null && _renewalOtpSeed is not null && _renewalOtpSeed is not PushOtp)
            {
                Log.Info("Reusing cached OTP.");
                if (await TryValidateCachedOtpAsync())
                {
                    CleanUp();
                    return;
                }
            }

            _needNewCredentials = renewal.NeedNewCredentials;
            _logoutOnInitializeFailed = renewal.LogoutOnInitializeFailed;
            _triggerCollectiveFailoverAsync = renewal.TriggerCollectiveFailoverAsync;

            var providerAction = new OtpAction(
                "mfa-renewal",
                renewal.Message,
                new RemedyProperties(null, Guid.Empty),
                null,
                true)
            {
                ShowFullscreen = true,
                Prioritized = true
            };

            await RequestActionAsync(providerAction, props).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A non-OtpAction or a failed seed initialization triggers the logout callback, if one was
    /// stored.
    /// </summary>
    protected override async Task InitiateActionAsync(IUserAction action)
    {
        if (action is not OtpAction providerAction)
        {
            Log.Warn($"MFA renewal action is not OtpAction; got {action.PrintClassName()}. Cannot initialize.");
            _logoutOnInitializeFailed?.Invoke();
            return;
        }

        var initialized = await InitializeOtpSeedAsync(providerAction);
        if (!initialized)
        {
            _logoutOnInitializeFailed?.Invoke();
        }
    }

    /// <summary>
    /// Ignores providerId and always uses the on-boarding seed. The seed is stored even when
    /// success is false.
    /// </summary>
    protected override async Task<(bool success, IOtpSeed? seed)> InitializeOtpSeedAsync(Guid providerId)
    {
        var (success, seed) = await Logic.InitializeOnBoardingOtpSeedAsync().ConfigureAwait(false);
        _renewalOtpSeed = seed;

        return (success, seed);
    }

    private async Task<bool> TryValidateCachedOtpAsync()
    {
        try
        {
            // The cancel check always reports false, since no prompt is on screen during this
            // attempt.
            var response = await Logic.ValidateOnBoardingOtpAsync(_renewalOtpSeed, _cachedOtp!, () => false);
            if (response is null)
            {
                Log.Info("ValidateOnBoarding returned null response.");
                return false;
            }

            if (_renewalDoneAsync is not null)
            {
                await _renewalDoneAsync(response).ConfigureAwait(false);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception counts as rejection, and ConsumeAsync goes on to prompt the user.
            Log.Info($"Cached OTP was not accepted. Prompting the user again. Reason: {ex.Message}");
            return false;
        }
    }

    protected override async Task ValidateOtpAsync(OtpRequestInformation otpInfo, OtpAction otpAction, Func<bool> isCanceled)
    {
        try
        {
            // Cached before the call, so the OTP survives if this attempt is canceled or throws.
            _cachedOtp = otpInfo.Otp;
            var response = await Logic.ValidateOnBoardingOtpAsync(_renewalOtpSeed, otpInfo.Otp, isCanceled);
            // After a cancellation the response is dropped and CleanUp is skipped, so the seed and
            // OTP stay cached.
            if (isCanceled())
            {
                return;
            }

            if (response is null)
            {
                Log.Info("Validate OnBoarding returned null response.");
            }
            else if (_renewalDoneAsync is not null)
            {
                await _renewalDoneAsync(response).ConfigureAwait(false);
            }
        }
        catch (OnBoardingLoginException)
        {
            // Rejected credentials request new ones and withdraw the prompt, unless the user
            // already canceled. CleanUp is skipped in both cases.
            if (!isCanceled())
            {
                _needNewCredentials?.Invoke();
                await RemoveCancelledActionAsync(otpAction).ConfigureAwait(false);
            }
            return;
        }
        catch (System.IO.IOException ex)
        {
            // Connection, HTTP, argument and format failures all trigger collective failover when
            // a callback is set, then rethrow as ErrorMessageException with a user-facing text.
            Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {ex.Message}");
            if (_triggerCollectiveFailoverAsync is not null)
            {
                await _triggerCollectiveFailoverAsync().ConfigureAwait(false);
            }
            throw new ErrorMessageException(ex.Message);
        }
        catch (HttpException ex)
        {
            if (_triggerCollectiveFailoverAsync is not null)
            {
                await _triggerCollectiveFailoverAsync().ConfigureAwait(false);
            }
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (ArgumentException ex)
        {
            if (_triggerCollectiveFailoverAsync is not null)
            {
                await _triggerCollectiveFailoverAsync().ConfigureAwait(false);
            }
            throw new ErrorMessageException($"{DisplayMessages.PleaseContactYourAdministrator} ({ex.Message})");
        }
        catch (FormatException ex)
        {
            Log.Error($"JSON parsing error. {ex}");
            if (_triggerCollectiveFailoverAsync is not null)
            {
                await _triggerCollectiveFailoverAsync().ConfigureAwait(false);
            }
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }

        // Also reached with a null response, which clears the state without calling the done
        // callback.
        CleanUp();
    }

    private void CleanUp()
    {
        _renewalOtpSeed = null;
        _renewalDoneAsync = null;
        _needNewCredentials = null;
        _cachedOtp = null;
    }
}
