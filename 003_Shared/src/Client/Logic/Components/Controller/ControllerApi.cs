using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Implements four interfaces and passes itself to the certificate provider in
    /// RetrieveVpnCertificateAsync, so the provider gets this instance as its fetcher.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly ControllerCoreApi _coreApi;
        public bool IsInitialized => _coreApi.IsInitialized;

        /// <summary>
        /// Raised by UpdateEntitlementTokensAsync only when authorization returns no entitlement
        /// tokens but carries profile settings that are both admin-controlled and forced.
        /// </summary>
        public event Func<ProfileSettingsContract, Task>? OnForceProfileSettingsAsync;

        /// <summary>
        /// Cached by RunDeviceClaimsUpdateAsync and reused by StartScheduledDeviceClaimUpdateAsync.
        /// Both stay null until the first run, and the scheduled update then sends empty lists
        /// instead.
        /// </summary>
        private List<OnDemandClaimContract>? _onDemandClaims;
        private List<DeviceScriptChecksumContract>? _deviceScriptChecksums;

        public ControllerApi
        (
            ISecureStorage secureStorage,
            ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler,
            OverrideSrcIpProvider overrideSrcIpProvider,
            int connectionTimeout
        )
        {
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _setup = setup;
            _deviceClaimsHandler = deviceClaimsHandler;
            // The core API is created and owned here; it gets only the source-IP override and
            // timeout, while all certificates and tokens are passed to it per call.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        /// <summary>
        /// Clears both the core API and the device claims handler; the cached claim lists in this
        /// class are left as they are.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public Task InitializeAsync(ControllerUrl controllerUrl, string caCertificate)
            => _coreApi.InitializeAsync(controllerUrl, caCertificate);

        /// <summary>
        /// Unlike InitializeAsync, this takes the CA certificate currently held by the certificate
        /// provider rather than one given by the caller.
        /// </summary>
        public Task ReinitializeAsync(ControllerUrl controllerUrl, int apiVersion)
            => _coreApi.ReinitializeFetcherAsync(controllerUrl, apiVersion, _certificateProvider.CaCertificate);

        public Task<ProviderNameObject?> FetchIdentityProviderByNameAsync(string name)
            => _coreApi.GetIdentityProviderByNameAsync(name);

        public Task<ProviderNameObject> FetchIdentityProviderByIdAsync(Guid id)
            => _coreApi.GetIdentityProviderByIdAsync(id);

        public async Task RunDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>?>> downloadFunctionAsync)
        {
            // The lists are stored before the update starts, so a later scheduled update repeats
            // the same claims and script checksums.
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunctionAsync);
        }

        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");
            // The download lambda reads _tokenProvider.ClaimsToken each time it runs, so scripts
            // are fetched with whatever claims token is current at download time.
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync
            (
                _onDemandClaims ?? new List<OnDemandClaimContract>(),
                _deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(),
                scriptsToDownload => _coreApi.DownloadScriptsAsync(_tokenProvider.ClaimsToken, scriptsToDownload)
            );
        }

        /// <remarks>
        /// Only throws <see cref="OnBoardingLoginException" /> if a new OTP window is available.
        /// </remarks>
        /// <exception cref="ErrorMessageException" />
        /// <exception cref="OnBoardingLoginException" />
        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");
            string casCertificate = _certificateProvider.CaCertificate;

            // The key is derived from the CA certificate, the provider and the device info. When
            // it is null, no cookie is looked up or sent, and HandlePostAuthenticationAsync tries
            // to derive a key from the returned username instead.
            string? onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(casCertificate, provider, _systemInformationProvider.DeviceInfo);
            string? onBoardingCookie = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = await _secureStorage.FetchOnBoardingCookieAsync(onBoardingKey).ConfigureAwait(false);

                // An empty stored cookie is turned into null, so the core API receives either a
                // real cookie or null, never an empty string.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = await _coreApi.GetClaimsTokenAsync(provider, _systemInformationProvider.DeviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie).ConfigureAwait(false);
            // A null response from the core API is treated as an internal error rather than
            // returned to the caller.
            if (authenticationData == null)
            {
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }

            // DiscardToken is reached only after post-authentication completes; if
            // HandlePostAuthenticationAsync throws, the provider's token is kept.
            var result = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);
            provider.DiscardToken(false);
            return result;
        }

        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData, string? onBoardingKey)
        {
            // Fallback key built from the username in the new claims token. If the token or
            // username is null, the key can stay null, and then no cookie is stored below.
            if (onBoardingKey == null)
            {
                string? username = authenticationData.ClaimsToken?.Info.Username;
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, username, _systemInformationProvider.DeviceInfo);
            }

            var result = new PostAuthenticationResponse();

            // A cookie is stored only when the controller sent one and a key exists to store it
            // under.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                await _secureStorage.StoreOnBoardingCookieAsync(onBoardingKey, authenticationData.OnBoardingCookie).ConfigureAwait(false);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                result.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info
            (
                $"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken?.Info}],"
                + $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}],"
                + $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]"
            );
            // The authentication data is published to the token provider before the device claims
            // update starts, and null claim lists are replaced by empty ones.
            _tokenProvider.AuthenticationData = authenticationData;
            // This lambda captures authenticationData.ClaimsToken, so these downloads use the
            // token from this response even if the provider's token changes later.
            await RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims ?? new List<OnDemandClaimContract>(), authenticationData.DeviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(), (scriptsToDownload) => _coreApi.DownloadScriptsAsync(authenticationData.ClaimsToken, scriptsToDownload));

            return result;
        }

        /// <summary>
        /// Retries once after an invalid-CA failure, and only if migration to the next CA
        /// certificate succeeded; a failure of the retry propagates unchanged.
        /// </summary>
        public async Task<ClaimsToken?> RefreshClaimsTokenAsync()
        {
            try
            {
                return await _coreApi.RefreshClaimsTokenAsync(_tokenProvider.ClaimsToken).ConfigureAwait(false);
            }
            catch (CertificateInvalidException e)
            {
                // Short-circuit order matters: migration is attempted only when the exception
                // flags the CA as invalid, and any other certificate error is rethrown as is.
                if (!e.InvalidCa || !await MigrateNextCaCertificateAsync().ConfigureAwait(false))
                {
                    throw;
                }

                return await _coreApi.RefreshClaimsTokenAsync(_tokenProvider.ClaimsToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Tries to fetch the next CA certificate for the current controller from secure storage.
        /// Migrates the storage when succeeded.
        /// </summary>
        /// <returns>
        /// True if the CA certificate was migrated, false otherwise.
        /// </returns>
        public async Task<bool> MigrateNextCaCertificateAsync()
        {
            // Migration needs the host of the controller URL the core API was initialized with,
            // since the next certificate is stored per host.
            var controllerUrl = _coreApi.ControllerUrl;
            var host = controllerUrl?.Url?.Host;
            if (controllerUrl == null || host == null)
            {
                Log.Info("Cannot migrate next CA certificate: controller URL or host is null.");
                return false;
            }

            Log.Info($"SSL certificate of controller '{host}' was not accepted. Trying the next CA certificate stored in the system.");
            string? nextCaCertificate = await _secureStorage.FetchNextCaCertificateAsync(host).ConfigureAwait(false);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                // With no next certificate, the forced-update flag is set to NoUpdate and the
                // caller rethrows its original exception.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The core API is reinitialized with the next certificate before storage is migrated,
            // so the caller's retry already uses it.
            await _coreApi.InitializeAsync(controllerUrl, nextCaCertificate).ConfigureAwait(false);
            Log.Info("Next CA certificate is in use. Migrating storage.");
            // This must run while _certificateProvider.CaCertificate still holds the old
            // certificate, because it reads that value as the old thumbprint. The provider is only
            // switched at the end of this method.
            await MigrateProfilesCaFingerprintsAsync(nextCaCertificate).ConfigureAwait(false);
            // When the provider holds no certificate, the method returns false without migrating
            // storage or updating the provider. The core API stays initialized with the next
            // certificate.
            if (_certificateProvider.CaCertificate == null)
            {
                Log.Info("No CA certificate from provider.");
                return false;
            }

            // Both prefixes are computed before the provider is switched, so the old prefix comes
            // from the certificate being replaced.
            string oldPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            string newPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            await _secureStorage.MigrateNextCaCertificateAsync(host, oldPrefix, newPrefix).ConfigureAwait(false);
            // The provider is updated last, and a VPN certificate update is forced because the CA
            // changed.
            _certificateProvider.CaCertificate = nextCaCertificate;
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Returns false and marks the claims token expired when the token carries no distinguished
        /// name. Otherwise the result is that of the VPN certificate retrieval.
        /// </summary>
        public async Task<bool> UpdateVpnCertificateAsync()
        {
            Log.Info("Retrieving VPN certificate.");
            string? distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(distinguishedName))
            {
                // Without the subject name, we cannot determine the VPN certificate.
                // There are no way to let the user answer any OTP request in this case.
                // As a result, the claims token is useless now.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!await RetrieveVpnCertificateAsync().ConfigureAwait(false))
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        private async Task<bool> RetrieveVpnCertificateAsync()
        {
            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            // The storage name combines the controller URL and the distinguished name, so each
            // controller and user pair has its own stored VPN certificate.
            var certificateName = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);
            // Passes this instance, which implements the fetcher interfaces, together with secure
            // storage to the certificate provider.
            return await _certificateProvider.RetrieveVpnCertificateAsync(this, _secureStorage, certificateName).ConfigureAwait(false);
        }

        /// <summary>
        /// Initializes new OTP seed for specified <paramref name="identityProvider" />.
        /// </summary>
        /// <returns>
        /// A tuple made up of <c>true</c> and the initialized OTP seed if successful,
        /// <c>false</c> and the failed OTP seed otherwise.
        /// </returns>
        public async Task<(bool, IOtpSeed?)> InitializeOtpSeedAsync(IdentityProvider identityProvider, Guid providerId)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            IOtpSeed? seed = null;
            try
            {
                // The password is sent only for a CredentialProvider that has credentials; for any
                // other provider the core API receives null.
                var password = (identityProvider as CredentialProvider)?.Credentials?.Password;
                seed = await _coreApi.InitializeOtpSeedAsync(_tokenProvider.ClaimsToken, providerId, password).ConfigureAwait(false);
                // A null seed falls through to the failure result. Because seed is assigned only
                // when the call returns, every false result carries a null seed.
                if (seed != null)
                {
                    return (true, seed);
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected."
                          + $" Reason: (HTTP {e.StatusCode})"
                          + $" {e.Message}");
            }

            return (false, seed);
        }

        /// <summary>
        /// Requests a new OTP seed from controller for on-boarding.
        /// </summary>
        /// <returns>
        /// Requested OTP seed.
        /// </returns>
        /// <exception cref="ErrorMessageException">Thrown if there is a connection error or controller has rejected the request.</exception>
        public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                // Connection errors become an ErrorMessageException carrying the exception
                // message, and HTTP rejections become an internal error. Exceptions thrown by the
                // retry inside the certificate catch are not handled by the sibling catch clauses
                // and propagate as they are.
                return await _coreApi.InitializeOnBoardingOtpSeedAsync(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException e)
            {
                if (!e.InvalidCa || !await MigrateNextCaCertificateAsync().ConfigureAwait(false))
                {
                    throw;
                }

                return await _coreApi.InitializeOnBoardingOtpSeedAsync(provider, _systemInformationProvider.DeviceInfo).ConfigureAwait(false);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during on-boarding OTP seed initialization has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during on-boarding OTP initialization has been rejected. "
                          + $"Reason: (HTTP {e.StatusCode})"
                          + $" {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Validates the specified OTP.
        /// </summary>
        /// <exception cref="ErrorMessageException">Thrown to directly forward a resolvable</exception>
        public async Task<PostAuthenticationResponse?> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string? otp, Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // For a push OTP that asks for the password, the credential provider's password
                // replaces the given OTP. For other providers the given OTP is kept.
                if (seed is PushOtp { SendPassword: true })
                {
                    if (identityProvider is CredentialProvider credentialProvider)
                    {
                        otp = credentialProvider.Credentials?.Password;
                    }
                }

                // The RADIUS state is derived from the seed and sent with the OTP so the
                // controller can continue the same challenge.
                string? state = RadiusChallenge.OnBoardingState(seed);

                AuthenticationData? authenticationData = null;

                try
                {
                    // A seed without a timeout, or with a null timeout, sends 0.
                    int? timeout = (seed as OtpSeedWithTimeout)?.Timeout;
                    authenticationData = await _coreApi.OnBoardWithOtpAsync(identityProvider, _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, state, timeout ?? 0).ConfigureAwait(false);
                }
                catch (CertificateInvalidException certificateInvalidException)
                {
                    // Same single retry as in RefreshClaimsTokenAsync: the request is repeated
                    // only after a successful CA migration.
                    if (!certificateInvalidException.InvalidCa || !await MigrateNextCaCertificateAsync().ConfigureAwait(false))
                    {
                        throw;
                    }

                    int? timeout = (seed as OtpSeedWithTimeout)?.Timeout;
                    authenticationData = await _coreApi.OnBoardWithOtpAsync(identityProvider, _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, state, timeout ?? 0).ConfigureAwait(false);
                }

                // The key is computed after the request, so it uses the provider's CA certificate
                // at that moment, which is the migrated one if a retry happened.
                var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, identityProvider, _systemInformationProvider.DeviceInfo);

                // On cancel the cookie is still stored, but the result is dropped and the token
                // provider is not updated. A null authenticationData stores a null cookie. If the
                // key is null, cancelation is ignored and normal handling continues.
                if (isCanceled() && onBoardingKey != null)
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie.");
                    await _secureStorage.StoreOnBoardingCookieAsync(onBoardingKey, authenticationData?.OnBoardingCookie).ConfigureAwait(false);
                    return null;
                }

                if (authenticationData == null)
                {
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }

                Log.Info("Successfully on-boarded with OTP.");
                var onBoardingResult = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);
                identityProvider.DiscardToken(false);
                return onBoardingResult;
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                string? message = null;
                if (e.StatusCode == 401)
                {
                    // A 401 body whose failure type is "Login" means the first login step has
                    // expired. The provider's token is discarded and the caller is told to log in
                    // again through OnBoardingLoginException.
                    var authenticationError = Serializer.ToObject<AuthenticationErrorContract>(e.Body);
                    if (authenticationError?.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication has expired.");
                        identityProvider.DiscardToken(false);
                        throw new OnBoardingLoginException();
                    }

                    message = authenticationError?.Message;
                }

                // For a RADIUS challenge seed, a 401 or 500 makes the caller start a new
                // challenge, carrying any server message from the 401 body.
                if (seed is RadiusChallenge && e.StatusCode is 401 or 500)
                {
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected."
                         + $" Reason: (HTTP {e.StatusCode})"
                         + $" {e.Message}");

                // Errors that are not invalid-input errors are rethrown as the original
                // HttpException. Input errors become a user-facing OTP error that includes the
                // server message.
                if (!HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    throw;
                }

                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true), message);
            }
        }

        /// <summary>
        /// Validates the OTP provided in the specified <paramref name="info" />.
        /// </summary>
        public async Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            // Throws ErrorMessageException for every failure instead of returning a status. On
            // success, or when canceled, it returns normally.
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When the password should be sent, a credential provider's password becomes the OTP;
            // any other provider sends the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials?.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                var claimsToken = await _coreApi.GetOtpAuthenticationClaimsTokenAsync(_tokenProvider.ClaimsToken, info).ConfigureAwait(false);

                // A canceled request returns without storing the new claims token, so the provider
                // keeps its previous token.
                if (isCanceled.Invoke())
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                    return;
                }

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                }
                else
                {
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string? message = null;

                // Only a 401 body is parsed for a server message; other statuses leave the message
                // null.
                if (e.StatusCode == 401)
                {
                    message = Serializer.ToObject<RestErrorContract>(e.Body!)?.Message;
                }

                // A non-null state means a RADIUS challenge is in progress, and a 401 or 500 asks
                // the caller to reinitialize it.
                if (info.State != null && e.StatusCode is 401 or 500)
                {
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected."
                          + $" Reason: (HTTP {e.StatusCode})"
                          + $" {e.Message}");

                // Every remaining HTTP error becomes an ErrorMessageException. The push, FIDO2 and
                // input-error flags select the text passed to the user.
                bool isInputError = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);

                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isInputError), message);
            }
            catch (InvalidClaimsTokenException e)
            {
                // Do not log exception to avoid disclosing secrets
                Log.Warn("Claims token update failed: " + e.Message);
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Validates the Password provided in the specified <paramref name="info" />.
        /// </summary>
        public async Task<(bool, ErrorMessage?)> ValidateEnterPasswordAsync(EnterPasswordInfo info)
        {
            Log.Info($"Sending Password to controller. {info}]");

            ErrorMessage? errorMessage = null;
            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return (false, errorMessage);
            }
            try
            {
                var claimsToken = await _coreApi.GetEnterPasswordClaimsTokenAsync(_tokenProvider.ClaimsToken, info).ConfigureAwait(false);
                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties?.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return (true, errorMessage);
                }
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during Password authentication has been rejected. "
                          + $"Reason: (HTTP {e.StatusCode})"
                          + $" {e.Message}");
                var text = DisplayMessages.InternalError;
                // Invalid-input statuses choose a message by credential type. A SAML token wins
                // over signed data, and a plain password is assumed when neither is present. Any
                // other status keeps the internal error text.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        text = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        text = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        text = DisplayMessages.InvalidPassword;
                    }
                }
                errorMessage = new ErrorMessage(text);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {e.Message}");
                errorMessage = new ErrorMessage(e.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                // Do not log exception to avoid disclosing secrets
                Log.Warn("Claims token update failed: " + e.Message);
                // Mapped to the invalid-claims-token message and returned as a failure tuple, like
                // the other error cases.
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }
            return (false, errorMessage);
        }

        public async Task<AuthorizationData?> UpdateEntitlementTokensAsync()
        {
            Log.Info("Retrieving entitlement tokens.");
            // Sends both the user's claims token and the device claims token produced by the
            // device claims handler.
            var authorizationData = await _coreApi.AuthorizeAsync(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken).ConfigureAwait(false);
            if (authorizationData != null)
            {
                // Only a response with at least one entitlement token is stored in the token
                // provider; the logging in this block does not change the data.
                if (authorizationData.Tokens is { Count: > 0 })
                {
                    Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");

                    // A sorted set removes duplicates and orders names for the log. For example,
                    // policies B, A and B from two sites are logged as "A, B".
                    var policies = new SortedSet<string>();
                    foreach (var siteInfo in authorizationData.SiteEntitlements)
                    {
                        if (siteInfo == null)
                        {
                            Log.Info("Site info is null. Skipping.");
                            continue;
                        }

                        // Sites with a null entry or a zero total count are skipped, so only sites
                        // with entitlements add policy names.
                        if (siteInfo.TotalCount == 0)
                        {
                            Log.Info("Site info has no entitlements. Skipping.");
                            continue;
                        }

                        Log.Info(siteInfo.ToEntitlementLogString());

                        // Policy names from both direct and brokered entitlements are merged into
                        // the same set.
                        policies.UnionWith
                        (
                            siteInfo.Entitlements
                                .SelectMany(entitlement => entitlement.PolicyNames)
                                .Concat(siteInfo.BrokeredEntitlements.SelectMany(entitlement => entitlement.PolicyNames))
                                .ToHashSet()
                        );
                    }

                    Log.Info($"Policies: {string.Join(", ", policies)}");

                    var ruleContracts = authorizationData.RingfenceRules;
                    if (ruleContracts is { Count: > 0 })
                    {
                        Log.Info($"{ruleContracts.Count} Ringfence Rules are received.");
                    }

                    var proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
                    if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
                    {
                        // The empty string or "not" is spliced into the log sentence, giving "will
                        // persist" or "will not persist" (with an extra space).
                        var negation = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                        Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                                $" It will {negation} persist.");
                    }

                    var dnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                    if (!string.IsNullOrEmpty(dnsSuffix))
                    {
                        Log.Info($"Trusted Network Check for DNS Suffix '{dnsSuffix}' is received.");
                    }

                    if (authorizationData.ClientSettings != null)
                    {
                        Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                    }

                    if (authorizationData.ProfileSettings != null)
                    {
                        Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                    }

                    if (!string.IsNullOrEmpty(authorizationData.HelpUrl)) {
                        Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                    }

                    // Authorization data replaces the provider's copy only in this branch, so a
                    // response without tokens leaves the earlier data in place.
                    _tokenProvider.AuthorizationData = authorizationData;
                }
                else if (authorizationData.ProfileSettings is { ControlledByAdmin: true, Force: true })
                {
                    Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
                    await AsyncEvent.InvokeAsync(OnForceProfileSettingsAsync, authorizationData.ProfileSettings).ConfigureAwait(false);
                }
            }

            // A claims token in the response replaces the provider's token in every case, whether
            // or not entitlement tokens were received.
            if (authorizationData?.ClaimsToken != null)
            {
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            // May be null; callers receive the raw response, including the no-token case.
            return authorizationData;
        }

        public async Task UploadLogsAsync(string id, string hostname, string zipPath)
        {
            try
            {
                await _coreApi.UploadLogsAsync(_tokenProvider.ClaimsToken, zipPath, id, hostname).ConfigureAwait(false);
            }
            finally
            {
                // The zip file is deleted whether the upload succeeds or throws, so the archive
                // never outlives this call.
                File.Delete(zipPath);
            }
        }

        private async Task MigrateProfilesCaFingerprintsAsync(string? nextCaCertificate)
        {
            // The next certificate's thumbprint is computed first, then the current provider
            // certificate's. If either is missing, no profile is changed.
            string? fromThumbprint = nextCaCertificate?.GetSha256ThumbprintLower();
            string? toThumbprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
            if (fromThumbprint == null || toThumbprint == null)
            {
                return;
            }

            // The current certificate's thumbprint is passed first and the next one second.
            await _setup.MigrateProfilesCaFingerprintsAsync(toThumbprint, fromThumbprint).ConfigureAwait(false);
        }

        public Task<string?> SignVpnCertificateAsync(string rsaPublicKey)
        {
            // Signs the given public key using the claims token current at call time.
            return _coreApi.SignVpnCertificateAsync(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public Task<string?> GetCaCertificateAsync(ControllerUrl controllerUrl)
        {
            // Needs no claims token; only the controller URL is passed.
            return _coreApi.GetCaCertificateAsync(controllerUrl);
        }

        public Task<string?> GetNextCaCertificateAsync()
        {
            // Asks the controller for its next CA certificate, authenticated with the current
            // claims token.
            return _coreApi.GetNextCaCertificateAsync(_tokenProvider.ClaimsToken);
        }

        public Task LogOutAsync()
        {
            // Sends the current claims token to the core API; the token provider itself is not
            // cleared here.
            return _coreApi.LogOutAsync(_tokenProvider.ClaimsToken);
        }
    }
}
