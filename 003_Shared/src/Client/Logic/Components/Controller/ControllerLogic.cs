/*
 * Runs the client's session with one controller in passes that are throttled by a backoff timer. A
 * pass connects once a CA certificate is known, keeps the claims token and the entitlement tokens
 * current, fetches the VPN and next CA certificates, and sends device claims on their own timer.
 * One private token step field carries the state from pass to pass. The consumables handed to the
 * user action lifecycle (renewal, MFA, password warning) call back to move that step along.
 * ProcessAsync catches and logs request failures, switches between the next and old CA on an
 * invalid CA, and turns a not-acceptable reply into ApiVersionIncompatibleException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Shared.Base;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    public event LogoutDelegate? OnLogout;
    public event RefreshSelectedProfileDelegate? OnRefreshSelectedProfile;
    /// <summary>
    /// The default handler returns false, so the event always has at least one handler and can be
    /// invoked without a null check.
    /// </summary>
    public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync = () => Task.FromResult(false);

    private readonly ControllerUrl _controllerUrl;
    private readonly IdentityProvider _identityProvider;
    /// <summary>
    /// Created on first use by InitializeProviderHandler and then reused.
    /// </summary>
    private ProviderHandler? _providerHandler;

    private enum TokenUpdateStatus
    {
        NoUpdate,
        UpdateEntitlement,
        UpdateClaimsToken,
        StartTokenRenewal,
        TokenRenewalOngoing,
        RefreshClaimsToken,
        WaitingForMfa
    }

    /// <summary>
    /// Starts as NoUpdate, the enum's default. UpdateTokenUpdateStatus sets it from token validity,
    /// and it is also changed by the request results and the user action callbacks.
    /// </summary>
    private TokenUpdateStatus _tokenUpdateStatus;

    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;

    private readonly RetryTimer _controllerRetryTimer;
    private readonly RetryTimer _updateDeviceClaimsRetryTimer;
    private readonly ControllerApi _controllerApi;
    private readonly ISiteStatusProvider _siteStatusProvider;

    /// <summary>
    /// True at start and after each new claims token, and cleared once the next CA certificate has
    /// been fetched. The lookup therefore runs once per claims token.
    /// </summary>
    private bool _checkNextCaCertificate = true;

    public ControllerLogic(
        ControllerUrl controllerUrl,
        IdentityProvider identityProvider,
        ControllerApi controllerApi,
        UserActionLifeCycleLogic userActionLifeCycleLogic,
        ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider,
        ISiteStatusProvider siteStatusProvider,
        int updateDeviceClaimsFrequencySeconds)
    {
        _controllerUrl = controllerUrl;
        _identityProvider = identityProvider;
        _controllerApi = controllerApi;
        _siteStatusProvider = siteStatusProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;

        _tokenProvider = tokenProvider;
        // Both validities start as Valid, so the first pass makes no token request until the token
        // provider reports another validity.
        _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

        // Starts Due, so the first ProcessAsync call works at once instead of waiting.
        _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.TimerState.Due);

        // Starts Running rather than Due, so the first device claims update waits for the timer
        // unless ForceDeviceClaimUpdate marks it Due.
        _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds,
            RetryTimer.TimerState.Running);
        _certificateProvider = certificateProvider;
    }

    public async Task DisposeAsync()
    {
        try
        {
            Log.Info("Logging out from controller.");
            // WaitAsync stops waiting after three seconds and throws TimeoutException, but it does
            // not cancel the logout request itself.
            await _controllerApi.LogOutAsync().WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            Log.Debug("Logout successful.");
        }
        catch (TimeoutException)
        {
            Log.Info("Logout timed out after 3 seconds.");
        }
        catch (Exception e)
        {
            Log.Info($"Logout failed. Reason: {e.Message}");
        }
        finally
        {
            Log.Debug("Cleaning up controller API.");
            // Runs after success, timeout or failure alike, so the API is cleaned up even when the
            // logout fails.
            _controllerApi.CleanUp();
        }
    }

    public void ResetRetryTimer()
    {
        Log.Info("Network should be back up. Let's reset the controller retry timer.");

        _controllerRetryTimer.ResetToDefault();
    }

    // Can be called from multiple places. Frequency is controlled through the `controllerRetryTimer`
    public async Task ProcessAsync(Time currentTime)
    {
        if (!_controllerRetryTimer.IsDue(currentTime))
        {
            return;
        }

        try
        {
            // Started before the work so that a failed pass leaves the timer running and the next
            // attempt waits. Only a pass that completes resets it.
            _controllerRetryTimer.Start(currentTime);

            await InternalProcessAsync(currentTime);

            _controllerRetryTimer.ResetToDefault();
        }
        catch (CertificateInvalidException e) when (e.InvalidCa)
        {
            // Each rejected CA flips the setting. With NoUpdate (or another value) the next pass
            // migrates to the next CA; if that CA fails too, the following pass goes back to the
            // old one.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with " +
                          $"next CA. Will try with the old CA. Reason: {e.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            }
            else
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA " +
                          $"certificate. Reason: {e.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
        }
        catch (HttpNotAcceptableException exception)
        {
            // Not swallowed like the other failures: it leaves ProcessAsync as a distinct
            // exception for the caller to handle.
            throw new ApiVersionIncompatibleException(exception.Message, exception);
        }
        catch (IOErrorMessageException exception)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. " +
                      $"Reason: {exception.Message}");
        }
        catch (HttpInternalServerException exception)
        {
            // No retry here: a 500 is a permanent server-side rejection for this client-state combination.
            // Retrying produces an infinite loop. Recover on next network or profile change.
            Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. " +
                      $"Message: {exception.Message}");
        }
        catch (HttpException exception)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. " +
                      $"Reason: {exception.Message}");
        }
        catch (IOException exception)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. " +
                      $"Reason: {exception.Message}");
        }
        catch (FormatException exception)
        {
            Log.Error($"JSON parsing error. {exception}");
        }
    }

    private void InitializeProviderHandler()
    {
        _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
    }

    private void UpdateOrRenewClaimsToken()
    {
        // A provider that needs a UI action must ask the user; any other provider can sign in
        // again without help.
        _tokenUpdateStatus = _identityProvider.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract? onBoardingRestErrorContract)
    {
        Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");

        // While this status is set, UpdateTokenUpdateStatus leaves the token step alone and no VPN
        // certificate is fetched.
        _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;

        await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);

        // The callbacks work as follows: on success the new token goes through
        // HandleNewClaimsTokenAsync; on expiry a plain sign-in is retried; on error the user is
        // logged out with an internal error; and on failover the event is raised and its result is
        // ignored.
        await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(
            onBoardingRestErrorContract?.OtpMessage,
            HandleNewClaimsTokenAsync,
            HandleAuthenticationForMfaExpired,
            () => OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError, 0)),
            async () =>
            {
                _ = await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            }));
    }

    private void HandleAuthenticationForMfaExpired()
    {
        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
    {
        // With no warning in the response, any pending password expiration request is withdrawn.
        if (authResponse.PasswordWarning == null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(typeof(PasswordExpirationAction)).ConfigureAwait(false);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(
                authResponse.PasswordWarning.Message,
                authResponse.PasswordWarning.Expires)).ConfigureAwait(false);
        }

        // When this runs inside InternalProcessAsync, the entitlement tokens are fetched later in
        // the same pass, provided the claims token is then Valid.
        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        _checkNextCaCertificate = true;
    }

    private bool ShouldInitialize()
    {
        // Without a CA certificate nothing connects, and InternalProcessAsync stops before any
        // token work.
        return !_controllerApi.IsInitialized &&
               _certificateProvider.CaCertificate != null;
    }

    private bool ShouldRefreshClaimsToken()
    {
        if (!_controllerApi.IsInitialized)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
    }

    private bool ShouldUpdateClaimsToken()
    {
        if (!_controllerApi.IsInitialized)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
    }

    private bool ShouldUpdateEntitlementToken()
    {
        if (!_controllerApi.IsInitialized)
        {
            return false;
        }

        // An Expiring or NeedsRefresh claims token holds back the entitlement fetch until the
        // claims token has been refreshed.
        if (_tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
    }

    private bool TokenRenewalOngoingOrWaitingForMfa()
    {
        return _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;
    }

    private bool ShouldUpdateVpnCertificate()
    {
        if (!_controllerApi.IsInitialized)
        {
            return false;
        }

        // Only fetched when no VPN certificate is held or when an update is forced for it.
        if (_certificateProvider.VpnCertificate != null &&
            _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            return false;
        }

        // Also needs a claims token that has not expired, and no renewal or MFA prompt in
        // progress.
        if (_tokenProvider.ClaimsToken == null ||
            _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired)
        {
            return false;
        }

        return !TokenRenewalOngoingOrWaitingForMfa();
    }

    private bool ShouldCheckNextCaCertificate()
    {
        return _controllerApi.IsInitialized &&
               _tokenProvider.ClaimsToken != null &&
               _checkNextCaCertificate;
    }

    private bool ShouldUpdateDeviceClaims(Time time)
    {
        // Paused while the site is suspended or the claims token has expired, even when the timer
        // is due.
        return !_siteStatusProvider.Suspended && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired && _updateDeviceClaimsRetryTimer.IsDue(time);
    }

    public void ForceDeviceClaimUpdate()
    {
        _updateDeviceClaimsRetryTimer.State = RetryTimer.TimerState.Due;
    }

    private async Task InitiateTokenRenewalAsync()
    {
        // Set before the consumable is queued, so further passes leave the token step alone until
        // the callback sets UpdateClaimsToken after the user's renewal.
        _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;

        await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(
            () =>
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
            }));
    }

    /// <summary>
    /// One pass of the controller loop: connect, move to the next CA when the current one was
    /// rejected, renew or refresh the claims token, fetch entitlement tokens, the VPN certificate
    /// and the next CA certificate, and send device claims when they are due. Each step runs only
    /// when its Should* check says so, so a pass with nothing to do costs no request.
    /// </summary>
    private async Task InternalProcessAsync(Time currentTime)
    {
        if (ShouldInitialize())
        {
            Log.Info($"Connecting to controller '{_controllerUrl}'.");
            await _controllerApi.InitializeAsync(_controllerUrl, _certificateProvider.CaCertificate).ConfigureAwait(false);
        }

        // A failed or skipped connection ends the pass here, so none of the steps below need a
        // live API.
        if (!_controllerApi.IsInitialized)
        {
            return;
        }

        // Set by ProcessAsync when the controller's certificate was not accepted with the current CA.
        if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
        {
            await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false);
        }

        // Token validities are turned into a step before the switch. For example, with the step at
        // NoUpdate, claims Valid and entitlement Expiring, the step becomes UpdateEntitlement and
        // is handled by the check further down.
        UpdateTokenUpdateStatus();

        switch (_tokenUpdateStatus)
        {
            // StartTokenRenewal has no guard. TokenRenewalOngoing, WaitingForMfa, NoUpdate and
            // UpdateEntitlement fall through with nothing done here.
            case TokenUpdateStatus.RefreshClaimsToken when ShouldRefreshClaimsToken():
                await RefreshClaimsTokenAsync().ConfigureAwait(false);
                break;
            case TokenUpdateStatus.UpdateClaimsToken when ShouldUpdateClaimsToken():
                await UpdateClaimsTokenAsync().ConfigureAwait(false);
                break;
            case TokenUpdateStatus.StartTokenRenewal:
                await StartTokenRenewalAsync().ConfigureAwait(false);
                break;
        }

        if (ShouldUpdateEntitlementToken())
        {
            var authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
            // Reset only after the request returns. If the request throws, the step stays at
            // UpdateEntitlement and the next pass asks again.
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            if (authorizationData?.Tokens is not { Count: > 0 })
            {
                // No site granted: asking again on every pass would not change that. A device
                // claims change or a token notification marks the tokens for update again.
                Log.Warn($"No entitlement token received from controller '{_controllerUrl}'.");
                _tokenProvider.EntitlementTokensValidity = TokenValidity.Invalid;
            }
        }

        // Short-circuit: the request is only sent when the check allows it, and a false result is
        // only logged.
        if (ShouldUpdateVpnCertificate() && !await _controllerApi.UpdateVpnCertificateAsync().ConfigureAwait(false))
        {
            Log.Warn($"VPN certificate could not be retrieved from controller '{_controllerUrl}'.");
        }

        if (ShouldCheckNextCaCertificate())
        {
            await _certificateProvider.RetrieveNextCaCertificateAsync(_controllerUrl, _controllerApi).ConfigureAwait(false);
            _checkNextCaCertificate = false;
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            // The timer is started before the request, so a failing request is not resent until
            // the period has passed again.
            _updateDeviceClaimsRetryTimer.Start(currentTime);
            await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turns the token validities into the next token step. A renewal, MFA prompt or claims update
    /// already under way is left alone; claims token work comes before entitlement tokens.
    /// </summary>
    private void UpdateTokenUpdateStatus()
    {
        // A step already chosen by a request result or a user action is kept; recomputing it here
        // would restart work that is still in progress.
        if (TokenRenewalOngoingOrWaitingForMfa() ||
            _tokenUpdateStatus is TokenUpdateStatus.StartTokenRenewal or TokenUpdateStatus.UpdateClaimsToken)
        {
            return;
        }

        // Claims token validity is checked first. Expired leads to a sign-in or renewal, and
        // NeedsRefresh or Expiring leads to a refresh, whatever state the entitlement tokens are
        // in.
        switch (_tokenProvider.ClaimsTokenValidity)
        {
            case TokenValidity.Expired:
                UpdateOrRenewClaimsToken();
                return;
            case TokenValidity.NeedsRefresh or TokenValidity.Expiring:
                _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                return;
        }

        // Only a NoUpdate step becomes UpdateEntitlement, so a pending RefreshClaimsToken is not
        // overwritten.
        if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate &&
            _tokenProvider.EntitlementTokensValidity is TokenValidity.Expired or TokenValidity.Expiring or TokenValidity.NeedsRefresh)
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
    }

    /// <summary>
    /// Gets a new claims token for the current session without signing in again. When the
    /// controller no longer accepts the session, the claims token is obtained by a new sign-in.
    /// </summary>
    private async Task RefreshClaimsTokenAsync()
    {
        Log.Info($"Refreshing claims token at '{_controllerUrl}'.");
        try
        {
            var claimsToken = await _controllerApi.RefreshClaimsTokenAsync().ConfigureAwait(false);
            // A null result is handled like a rejected refresh and falls back to a sign-in or
            // renewal.
            if (claimsToken == null)
            {
                UpdateOrRenewClaimsToken();
                return;
            }

            _tokenProvider.ClaimsToken = claimsToken;
            // Lets the same pass fetch entitlement tokens with the new claims token.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
        catch (HttpUnauthorizedException)
        {
            Log.Info("Claims token can no longer be refreshed. Signing in again.");
            UpdateOrRenewClaimsToken();
        }
    }

    /// <summary>
    /// Signs in again with the provider's current credentials. A 412 asking for an OTP starts the
    /// MFA prompt; rejected credentials are asked from the user.
    /// </summary>
    private async Task UpdateClaimsTokenAsync()
    {
        try
        {
            var response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider).ConfigureAwait(false);
            await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
        }
        catch (HttpPreconditionFailedException e)
        {
            // The pattern below also catches a body that deserializes to null; such a 412 is
            // rethrown to ProcessAsync.
            var error = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
            if (error is not { OtpRequired: true })
            {
                throw;
            }

            await HandleLoginMfaAsync(error).ConfigureAwait(false);
        }
        catch (HttpUnauthorizedException)
        {
            Log.Info($"Credentials were rejected while updating claims token at '{_controllerUrl}'. Asking the user.");
            // The next pass starts a renewal through StartTokenRenewalAsync.
            _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
        }
    }

    /// <summary>
    /// A session that runs on a fallback profile goes back to its selected profile instead of
    /// renewing here. Otherwise the provider first tries its refresh token, and only then is the
    /// user asked to sign in again.
    /// </summary>
    private async Task StartTokenRenewalAsync()
    {
        if (OnRefreshSelectedProfile?.Invoke() == true)
        {
            Log.Info("Claims token renewal is handed over to the selected profile.");
            // Marked as ongoing so that this logic makes no further token requests while the
            // selected profile handles the renewal.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            return;
        }

        InitializeProviderHandler();
        // A missing handler counts as a failed refresh-token attempt, and the user is asked
        // instead.
        if (_providerHandler != null && await _providerHandler.RenewUsingRefreshTokenOnlyAsync().ConfigureAwait(false))
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
            return;
        }

        await InitiateTokenRenewalAsync().ConfigureAwait(false);
    }
}
