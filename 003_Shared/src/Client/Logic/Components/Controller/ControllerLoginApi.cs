/*
 * Signs a client in to a controller in stages. InitializeControllerAsync fetches and pins the
 * controller's CA certificate, starts the API client and looks up the identity provider.
 * LoginAsync then gets a claims token, entitlement tokens and a VPN certificate, in that order;
 * when the controller asks for an on-boarding one-time password, LoginWithOnBoardingOtpAsync runs
 * the last two stages instead. The controller URL and identity provider fields are shared by every
 * stage and reset by CleanUp. Low-level errors become ErrorMessageException display messages, and
 * transport failures first raise the collective failover event, which can replace that error.
 */
using DnsClient;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Telemetry;
using Shared.Utility;
using Shared.Utility.Json;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Cryptography;
using OperatingSystem = System.OperatingSystem;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Call order matters: InitializeControllerAsync sets the controller URL and identity provider,
/// which LoginAsync, the on-boarding methods and the token stages check for before they run.
/// </summary>
public class ControllerLoginApi : IControllerLoginApi, IDisposable
{
    /// <summary>
    /// API client used for every controller call. SetNewControllerAsync initializes it, and CleanUp
    /// resets it.
    /// </summary>
    private IControllerApi _controllerApi;
    private ICertificateProvider _certificateProvider;
    private ISecureStorage _secureStorage;
    private ITokenProvider _tokenProvider;
    /// <summary>
    /// Passed unchanged to the certificate provider when the CA certificate is retrieved.
    /// </summary>
    private bool _requireCaCertificateInSystemStorage;
    /// <summary>
    /// Optional telemetry scope. When it is null, the RunController* helpers run their actions
    /// directly with no phase tracking.
    /// </summary>
    private SigninTelemetryScope? _signinTelemetry;
    /// <summary>
    /// Set by SetNewControllerAsync before any network call. It stays null until then and after
    /// CleanUp, and EnsureOperationValid rejects every operation while it is null.
    /// </summary>
    private ControllerUrl? _controllerUrl;
    /// <summary>
    /// Set by InitializeControllerAsync and overwritten by LoginAsync with the provider from the
    /// login data. The entitlement, VPN and on-boarding operations need it to be set.
    /// </summary>
    private IdentityProvider? _identityProvider;
    /// <summary>
    /// Fixed at 2 seconds and shared by both DNS probes as their query timeout.
    /// </summary>
    private readonly TimeSpan _dnsResponseTimeout;

    public ControllerLoginApi(IControllerApi controllerApi, ICertificateProvider certificateProvider, ISecureStorage secureStorage, ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage, SigninTelemetryScope? signinTelemetry = null)
    {
        _controllerApi = controllerApi;
        _certificateProvider = certificateProvider;
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
        _signinTelemetry = signinTelemetry;
        // Registers a handler that answers false, so the event already has a subscriber when the
        // object is built.
        OnCollectiveFailoverTriggeredAsync = () => Task.FromResult(false);
        _dnsResponseTimeout = TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// A handler returns true to signal that a collective failover is pending. TriggerFailoverAsync
    /// then throws CollectiveFailoverPendingException in place of the caller's own error.
    /// </summary>
    public event Func<Task<bool>>? OnCollectiveFailoverTriggeredAsync;

    /// <summary>
    /// Called inside catch blocks just before the mapped error is thrown. If a handler reports a
    /// pending failover, CollectiveFailoverPendingException replaces the mapped error.
    /// </summary>
    private async Task TriggerFailoverAsync()
    {
        if (await AsyncEvent.InvokeAsync<bool>(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false))
        {
            throw new CollectiveFailoverPendingException();
        }
    }

    /// <summary>
    /// Drops the claims token, the authorization data and the certificate provider's login tokens.
    /// LoginAsync calls it on each failure path it catches, and CleanUp calls it as well.
    /// </summary>
    private void CleanLoginTokens()
    {
        _tokenProvider.ClaimsToken = null;
        _tokenProvider.AuthorizationData = null;
        _certificateProvider.CleanLoginTokens();
    }

    /// <summary>
    /// With checkAll false only the controller URL is required (before authentication); checkAll
    /// true also requires an identity provider (token and certificate phases). Throws
    /// InvalidOperationException when one is missing.
    /// </summary>
    private void EnsureOperationValid(bool checkAll = false)
    {
        if (_controllerUrl == null)
        {
            Log.Error("Login called without Controller URL.");
            throw new InvalidOperationException();
        }

        if (!checkAll)
        {
            return;
        }

        if (_identityProvider == null)
        {
            Log.Error("Login called without Identity Provider.");
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// True only after a controller URL and an identity provider are both stored and the API client
    /// reports itself initialized. After CleanUp it is false.
    /// </summary>
    public bool IsControllerInitialized()
    {
        return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
    }

    /// <summary>
    /// Runs under the telemetry Initialize phase. The returned certificate and fingerprint are both
    /// null when no new CA certificate was retrieved, or when the new certificate was dropped after
    /// a next-CA migration.
    /// </summary>
    public async Task<(IdentityProvider IdentityProvider, string? ControllerCertificate, string? ControllerCaFingerprint)> InitializeControllerAsync(ControllerUrl? controllerUrl, string? caFingerprint, string identityProviderName, string? nextCaFingerprint)
    {
        return await RunControllerPhaseAsync<(IdentityProvider, string?, string?)>(SigninControllerPhase.Initialize, async () =>
        {
            string? newCertificateFingerprint = null;
            // The controller URL is stored even if this call later throws, so a failed
            // initialization leaves the new URL in place.
            string? newCertificate = await SetNewControllerAsync(controllerUrl).ConfigureAwait(false);

            // Only a freshly retrieved certificate is checked against the expected fingerprints. A
            // null result skips the check entirely.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A new certificate with no expected fingerprint cannot be verified, so it is
                // rejected rather than accepted blindly.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                string caFingerprintOnController = CertificateExtensions.GetSha256ThumbprintLower(newCertificate);
                // The certificate passes when it matches either the current or the next expected
                // fingerprint. The fingerprint that matched is returned to the caller.
                if (!CheckFingerprints(caFingerprintOnController, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    Log.Warn("CA fingerprint does not match the one from the URL. "
                        + $"URL: {caFingerprint}, Controller: {caFingerprintOnController}\n"
                        + "Full Certificate: " + newCertificate);
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info("CA fingerprint verified.");
            }

            IdentityProvider identityProvider = await FetchIdentityProviderAsync(identityProviderName).ConfigureAwait(false);
            Log.Info("Identity Provider " + identityProviderName + " found.");
            // The provider is stored only after the lookup succeeds. On any exception the previous
            // value stays.
            _identityProvider = identityProvider;
            return (identityProvider, newCertificate, newCertificateFingerprint);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares fingerprints case-insensitively. Example: a controller value "ab12" and an expected
    /// "AB12" give true, with the expected value as the match. If that fails, the next fingerprint
    /// is tried, and an empty next value gives false. On false the out value holds
    /// nextCaFingerprint, which callers ignore.
    /// </summary>
    private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string? nextCaFingerprint, [NotNullWhen(true)] out string? matchingFingerprint)
    {
        if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
        {
            matchingFingerprint = caFingerprint;
            return true;
        }

        matchingFingerprint = nextCaFingerprint;
        return !string.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Returns the newly retrieved CA certificate or null. Every failure is turned into an
    /// ErrorMessageException or an IOErrorMessageException, and none of them raises the failover
    /// event.
    /// </summary>
    private async Task<string?> SetNewControllerAsync(ControllerUrl? controllerUrl)
    {
        _controllerUrl = controllerUrl;
        Log.Debug($"HostInfo '{controllerUrl}'");

        string? newCertificate;
        try
        {
            newCertificate = await _certificateProvider.RetrieveCaCertificateAsync(controllerUrl, _controllerApi, _secureStorage, _requireCaCertificateInSystemStorage).ConfigureAwait(false);
            try
            {
                // When no new certificate was retrieved, the API client is started with the
                // certificate provider's current CA certificate.
                await _controllerApi.InitializeAsync(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate).ConfigureAwait(false);
            }
            catch (CertificateInvalidException e)
            {
                // The new certificate is dropped so that InitializeControllerAsync skips the
                // fingerprint check. Only a CA error that the next-CA migration accepts is
                // tolerated, and InitializeAsync is not called again after the migration.
                newCertificate = null;
                if (!e.InvalidCa || !await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
                {
                    // This exception is raised inside the inner catch, so the outer catch clauses
                    // do not handle it. It leaves the method unchanged.
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
            }
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        catch (HttpException e)
        {
            // A status below 500 (for example 404) means the host answered but is not treated as a
            // controller. A status of 500 or above maps to InternalError.
            if (e.StatusCode < 500)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval."
                + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (IOException e)
        {
            Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
            throw new IOErrorMessageException(e.Message);
        }

        return newCertificate;
    }

    /// <summary>
    /// Turns the provider name into an IdentityProvider. A missing provider becomes
    /// InvalidIdentityProvider, and HTTP errors use the same split at 500 as SetNewControllerAsync.
    /// Other exceptions, such as IOException, pass through unmapped.
    /// </summary>
    private async Task<IdentityProvider> FetchIdentityProviderAsync(string identityProviderName)
    {
        try
        {
            ProviderNameObject? providerNameObject = await _controllerApi.FetchIdentityProviderByNameAsync(identityProviderName).ConfigureAwait(false);
            if (providerNameObject == null)
            {
                Log.Info("Identity Provider " + identityProviderName + " could not be found.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            return IdentityProvider.CreateDefaultProviderFromContract(providerNameObject);
        }
        catch (HttpException e)
        {
            if (e.StatusCode < 500)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval."
                + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Only the controller URL is required at entry. The identity provider is then taken from the
    /// login data, which lets the later stages' full checks pass. The three stages run one after
    /// another, and the first failure stops the rest.
    /// </summary>
    public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
    {
        EnsureOperationValid();
        _identityProvider = loginData.IdentityProvider;
        Log.Info("Logging in using '" + _identityProvider?.Name + "'.");

        try
        {
            await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);
            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);
            Log.Debug("Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("Login aborted due to collective failover during token retrieval.");
            CleanLoginTokens();
            throw;
        }
        catch (ErrorMessageException)
        {
            Log.Debug("Failed to login.");
            CleanLoginTokens();
            throw;
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (OnBoardingOtpException)
        {
            Log.Info("Two factor authentication required for on-boarding.");
            CleanLoginTokens();
            throw;
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            CleanLoginTokens();
            throw new ErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Needs both the controller URL and an identity provider, and uses the stored provider rather
    /// than loginData.IdentityProvider. It validates the OTP in place of the claims stage, then
    /// fetches entitlement and VPN tokens. Unlike LoginAsync, it does not clear tokens on failure.
    /// </summary>
    public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
    {
        IdentityProvider identityProvider = GetRequiredIdentityProvider();

        try
        {
            await RunControllerMfaChallengeAsync(async () =>
            {
                PostAuthenticationResponse? response = await _controllerApi.ValidateOnBoardingOtpAsync(identityProvider, loginData.OnBoardingOtpSeed, otp, isCanceled).ConfigureAwait(false);
                // A null response is allowed here and simply adds no password warning.
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);
            }).ConfigureAwait(false);

            // MFA success is recorded once the OTP validation returns, before the token stages
            // start.
            _signinTelemetry?.CompleteControllerMfa(SigninResult.Success, null);
            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);
            Log.Debug("Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // SAML logins get the raw NoEntitlementException, while other providers get the
            // display message.
            if (loginData.IdentityProvider is SamlProvider)
            {
                throw;
            }

            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
        catch (IOException e)
        {
            Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + e.Message);
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
        catch (HttpException)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (ArgumentException e)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Unlike FetchIdentityProviderAsync, an unknown provider gives null instead of an exception.
    /// </summary>
    public async Task<ProviderNameObject?> GetProviderDetailsAsync(string providerName)
    {
        return await RunControllerPhaseAsync(SigninControllerPhase.Initialize, () => GetProviderDetailsCoreAsync(providerName)).ConfigureAwait(false);
    }

    private async Task<ProviderNameObject?> GetProviderDetailsCoreAsync(string providerName)
    {
        try
        {
            Log.Info("Fetching provider details for '" + providerName + "'.");
            return await _controllerApi.FetchIdentityProviderByNameAsync(providerName).ConfigureAwait(false);
        }
        catch (CertificateInvalidException e)
        {
            // After a successful next-CA migration the lookup is tried once more. Exceptions from
            // that retry escape the sibling catch clauses, because C# does not route an exception
            // thrown in one catch block to another.
            if (!e.InvalidCa || !await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
            {
                throw new IOErrorMessageException(e.Message);
            }

            return await _controllerApi.FetchIdentityProviderByNameAsync(providerName).ConfigureAwait(false);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// OnBoardingOtpException is marked as expected through the predicate, so telemetry can tell an
    /// OTP request apart from a failed phase.
    /// </summary>
    private async Task LoginControllerAsync(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        await RunControllerPhaseAsync(
            SigninControllerPhase.Authentication,
            () => LoginControllerCoreAsync(loginData, authenticationDisplayMessage),
            exception => exception is OnBoardingOtpException).ConfigureAwait(false);
    }

    private async Task LoginControllerCoreAsync(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
        // Only the certificate provider's login tokens are cleared before authenticating. The
        // token provider's claims token is replaced by the call that follows.
        _certificateProvider.CleanLoginTokens();

        try
        {
            PostAuthenticationResponse? response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
            if (response == null)
            {
                // ArgumentNullException derives from ArgumentException, so the ArgumentException
                // clause below catches it. That clause raises the failover event and reports
                // PleaseContactYourAdministrator together with this message.
                throw new ArgumentNullException("response");
            }

            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (CertificateInvalidException e)
        {
            // The claims request is retried once when a CA error is accepted by the next-CA
            // migration. Any exception from the retry leaves the method without being mapped.
            if (!e.InvalidCa || !await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
            {
                throw;
            }

            PostAuthenticationResponse retryResponse = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
            AddPasswordWarningUserActionIfNeeded(loginData, retryResponse.PasswordWarning);
        }
        catch (HttpSeeOtherException)
        {
            throw;
        }
        catch (HttpNotAcceptableException e)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpUnauthorizedException)
        {
            Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
            _identityProvider?.DiscardToken(true);
            throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
        }
        catch (HttpPreconditionFailedException e)
        {
            OnBoardingRestErrorContract? error = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
            if (error != null && error.OtpRequired)
            {
                throw new OnBoardingOtpException { OtpMessage = error.OtpMessage, Username = error.Username };
            }

            Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + error?.Message);
            throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (CryptographicException e)
        {
            throw new ErrorMessageException(e.Message);
        }
        catch (ArgumentException e)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Queues a password-expiry notice for the caller when the controller sent one. A null warning
    /// adds nothing.
    /// </summary>
    private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract? passwordWarning)
    {
        if (passwordWarning != null)
        {
            loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
        }
    }

    private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
    {
        await RunControllerPhaseAsync(SigninControllerPhase.Authorize, () => RetrieveEntitlementTokenCoreAsync(loginData)).ConfigureAwait(false);
    }

    /// <summary>
    /// Needs both the controller URL and an identity provider. Success requires at least one token:
    /// null authorization data, a null token list and an empty list all end in
    /// NoEntitlementException. No catch clause here handles that exception, so it reaches the
    /// caller.
    /// </summary>
    private async Task RetrieveEntitlementTokenCoreAsync(LoginData loginData)
    {
        EnsureOperationValid(true);

        try
        {
            Log.Info("Getting entitlement tokens for the first time.");
            AuthorizationData? authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
            if (authorizationData?.Tokens?.Count > 0)
            {
                Log.Debug("Successfully retrieved entitlement token(s) during login.");
                UpdateLoginData(loginData, authorizationData);
                return;
            }

            Log.Info("No entitlement token could be retrieved during login.");
            throw new NoEntitlementException();
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed."
                + $" Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpLicenseException e)
        {
            Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected."
                + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Warn("Claims token update failed: " + e.Message);
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }
    }

    /// <summary>
    /// Queues a full-screen message of the day tagged with the controller host, which may be null.
    /// ForceKeepMeSignedIn becomes null when no client settings came back, replacing any earlier
    /// value.
    /// </summary>
    private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
    {
        if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
        {
            loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url?.Host, authorizationData.MessageOfTheDay));
        }

        loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
    }

    private async Task UpdateVpnTokenAsync()
    {
        await RunControllerPhaseAsync(SigninControllerPhase.VpnCertificate, UpdateVpnTokenCoreAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Needs both the controller URL and an identity provider. A false result throws LoginFailed
    /// inside the try block, and no clause here catches it, so it reaches the caller as it is.
    /// </summary>
    private async Task UpdateVpnTokenCoreAsync()
    {
        EnsureOperationValid(true);

        try
        {
            Log.Info("Updating vpn certificate.");
            if (await _controllerApi.UpdateVpnCertificateAsync().ConfigureAwait(false))
            {
                Log.Debug("Successfully retrieved vpn certificate during login.");
                return;
            }

            Log.Info("Vpn certificate could not be retrieved during login.");
            throw new ErrorMessageException(DisplayMessages.LoginFailed);
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed."
                + $" Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected."
                + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Runs inside the MFA-challenge telemetry wrapper. Errors from the API call are not mapped and
    /// reach the caller.
    /// </summary>
    public async Task<IOtpSeed?> InitializeOnBoardingOtpSeedAsync()
    {
        IdentityProvider identityProvider = GetRequiredIdentityProvider();
        return await RunControllerMfaChallengeAsync(() => _controllerApi.InitializeOnBoardingOtpSeedAsync(identityProvider)).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws InvalidOperationException when the controller URL or identity provider is missing, so
    /// callers get a non-null provider.
    /// </summary>
    private IdentityProvider GetRequiredIdentityProvider()
    {
        EnsureOperationValid(true);
        return _identityProvider ?? throw new InvalidOperationException("Login must be called before completing identity-provider dependent operations.");
    }

    private Task RunControllerPhaseAsync(SigninControllerPhase phase, Func<Task> action, Func<Exception, bool>? isExpectedException = null)
    {
        // The null-conditional call gives null when there is no telemetry scope, and ?? then runs
        // the action directly.
        return _signinTelemetry?.RunControllerPhaseAsync(phase, action, isExpectedException) ?? action();
    }

    private Task<T> RunControllerPhaseAsync<T>(SigninControllerPhase phase, Func<Task<T>> action, Func<Exception, bool>? isExpectedException = null)
    {
        return _signinTelemetry?.RunControllerPhaseAsync(phase, action, isExpectedException) ?? action();
    }

    private Task RunControllerMfaChallengeAsync(Func<Task> action)
    {
        return _signinTelemetry?.RunControllerMfaChallengeAsync(action) ?? action();
    }

    private Task<T> RunControllerMfaChallengeAsync<T>(Func<Task<T>> action)
    {
        return _signinTelemetry?.RunControllerMfaChallengeAsync(action) ?? action();
    }

    /// <summary>
    /// Android and iOS use the platform resolver instead of DnsClient.
    /// </summary>
    private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    /// <summary>
    /// Probes whether the controller's host name resolves within the timeout. It returns false when
    /// no host is known or when the lookup throws.
    /// </summary>
    public async Task<bool> IsDnsResponsive()
    {
        string? host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        if (IsMobile)
        {
            return await HandleMobileIsDnsResponsive();
        }

        try
        {
            // The default LookupClient uses the system's configured name servers. Caching is
            // turned off so each probe reaches the network.
            LookupClient lookupClient = new LookupClient();
            DnsQuestion question = new DnsQuestion(host, QueryType.A, QueryClass.IN);
            DnsQueryAndServerOptions options = new DnsQueryAndServerOptions
            {
                UseCache = false,
                Timeout = _dnsResponseTimeout
            };
            await lookupClient.QueryAsync(question, options);
            // Any completed query counts as responsive. The returned records are not inspected.
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("DNS lookup failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Uses the platform resolver, cancelled once the timeout passes. It returns true only when at
    /// least one address comes back, and any exception, including cancellation, gives false.
    /// </summary>
    private async Task<bool> HandleMobileIsDnsResponsive()
    {
        string? host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        try
        {
            using CancellationTokenSource cts = new CancellationTokenSource(_dnsResponseTimeout);
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            return addresses != null && addresses.Length > 0;
        }
        catch (Exception e)
        {
            Log.Debug("DNS resolution failed for host '" + host + "': " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the object to its state before initialization: tokens are cleared, the URL and
    /// provider are dropped and the API client is reset. After this, IsControllerInitialized is
    /// false.
    /// </summary>
    public void CleanUp()
    {
        CleanLoginTokens();
        _controllerUrl = null;
        _identityProvider = null;
        _controllerApi.CleanUp();
    }

    /// <summary>
    /// Disposal does the same as CleanUp.
    /// </summary>
    public void Dispose()
    {
        CleanUp();
    }
}
