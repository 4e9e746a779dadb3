/*
 * Runs a certificate login. It loads certificate priority and subject-alternative-name settings,
 * fetches and filters the authentication certificates from secure storage, and picks a
 * certificate. If the card needs a PIN it collects one, then signs data with the certificate and
 * calls the base login. DefaultActionDataAsync fills the action before the first display, and
 * HandleInputAsync handles each submission. Each submission either finishes through FinishAsync or
 * goes back to the UI through RequestNewInputAsync, with error and PIN state set on the action.
 * The certificate list, priorities and SAN selection are fields shared by both paths and refreshed
 * on demand.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Telemetry;
using System.Security.Cryptography;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
///     Login handler for Connect Certificate.
/// </summary>
public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
{
    /// <summary>
    /// Two injected provider references are kept. The chosen certificate is assigned through
    /// _provider, while PIN handling, smart card properties and signing go through
    /// _certificateProvider.
    /// </summary>
    private readonly CertificateIdentityProvider _certificateProvider;
    private readonly CertificateIdentityProvider _provider;
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// Starts empty so Find and Exists work before the first fetch.
    /// </summary>
    private List<SecureCertificate> _certificates = [];
    /// <summary>
    /// Null means the settings have not been loaded yet, which makes DefaultActionDataAsync
    /// download them.
    /// </summary>
    private List<CertificatePrioritiesContract>? _certificatePriorities;
    private SubjectAlternativeNameSelection? _certificateSanSelection;

    /// <summary>
    ///     A Login Handler for Certificate.
    /// </summary>
    public ConnectCertificateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi loginApi, CertificateIdentityProvider provider,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData,
        SigninTelemetryScope signinTelemetry,
        CertificateIdentityProvider certificateProvider)
        : base(actionCenter, appSettings, loginApi, loginData, signinTelemetry, new CertificateAuthenticationDisplayMessages())
    {
        _provider = provider;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _certificateProvider = certificateProvider;
        // Seeded from the provider; if either value is null here, the sorting and filtering in
        // GetCertificatesAsync fall back to defaults.
        _certificatePriorities = _certificateProvider.CertificatePriorities;
        _certificateSanSelection = _certificateProvider.CertificateSanSelection;
    }

    /// <inheritdoc />
    protected override Task<bool> CanAutoLoginAsync(bool allowAutoLogin)
    {
        // Service mode always allows auto login; otherwise both the caller's flag and
        // AppSettings.AutoSaml must be true.
        if (_settingsManager.IsService)
        {
            return Task.FromResult(true);
        }
        return Task.FromResult(allowAutoLogin && AppSettings.AutoSaml);
    }

    /// <inheritdoc />
    protected override Task HandleCancelAsync(CertificateLoginAction action)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    protected override async Task DefaultActionDataAsync(CertificateLoginAction action)
    {
        if (_certificatePriorities is null)
        {
            // Fetched only when priorities are unknown; a null result leaves both fields
            // unchanged.
            var result = await GetCertificateProviderSettingsAsync().ConfigureAwait(false);
            if (result is not null)
            {
                (_certificatePriorities, _certificateSanSelection) = result.Value;
            }
        }

        (_certificates, var errorMessage) = await GetCertificatesAsync().ConfigureAwait(false);

        // On a fetch error, Certificates and SelectedCertificate are left unset and only the
        // message is shown.
        if (errorMessage is not null)
        {
            action.ErrorMessage = errorMessage;
            return;
        }

        action.Certificates = _certificates;
        // Restores the previously chosen certificate if it is still in the freshly fetched list;
        // otherwise the result is null.
        var authenticationCertificate = _certificates.Find(cert => cert.Id == _provider.SecureCertificate?.Id);
        action.SelectedCertificate = authenticationCertificate;
        // The match, possibly null, is written back so the cached PIN lookup below reads from the
        // current certificate.
        _certificateProvider.SecureCertificate = authenticationCertificate;
        if (_settingsManager.PinCaching)
        {
            action.UsePinCaching = true;
            action.Pin = _certificateProvider.SecureCertificate?.FetchCertificatePin();
        }
        // This fallback only sets the UI selection; the provider's certificate stays null until
        // input is handled.
        if (authenticationCertificate is null)
        {
            action.SelectedCertificate = FindDefaultCertificate(_certificates);
        }
    }

    /// <summary>
    /// Find the default certificate to display in the certificate selection UI list.
    /// </summary>
    private SecureCertificate? FindDefaultCertificate(List<SecureCertificate> secureCertificates)
    {
        // If no default certificate, search for the first prioritized certificate or smart card reader certificate.
        var selectedCertificate =
            secureCertificates.GetFirstPrioritizedCertificate(_certificatePriorities ?? []) ??
            secureCertificates.Find(cert => cert.Purpose == SecureCertificatePurpose.SmartCardReader);

        // If still no default certificate, use the first one in the list.
        selectedCertificate ??= secureCertificates.FirstOrDefault();

        // Order of choice is prioritized certificate, then a SmartCardReader-purpose certificate,
        // then the first in the list; an empty list yields null.
        return selectedCertificate;
    }

    /// <inheritdoc />
    protected override async Task HandleInputAsync(CertificateLoginAction action)
    {
        // Check if the cert settings should be refreshed.
        if (action.Refresh)
        {
            // Cleared so the next submission goes on to log in instead of refreshing again.
            action.Refresh = false;
            var certificateProviderSettings = await GetCertificateProviderSettingsAsync().ConfigureAwait(false);
            if (certificateProviderSettings is not null)
            {
                (_certificatePriorities, _certificateSanSelection) = certificateProviderSettings.Value;
            }
            var certificatesResult = await GetCertificatesAsync().ConfigureAwait(false);
            _certificates = certificatesResult.certificateList;
            // On success the error is null, which clears any earlier message.
            action.ErrorMessage = certificatesResult.errorMessage;

            // Use a provided selected certificate if it's available.
            if (!_certificates.Exists(cert => action.SelectedCertificate?.Id == cert.Id))
            {
                // Otherwise search for a new selected certificate.
                action.SelectedCertificate = FindDefaultCertificate(_certificates);
            }
            action.Certificates = _certificates;
            // A refresh never logs in; it only returns the updated list to the UI.
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }
        else if (_settingsManager.IsService)
        {
            // Auto claim preferred certificate for service accounts.
            var preferredCertificate = _settingsManager.PreferredAuthenticationCertificateName;
            // With an empty preferred name, _provider.SecureCertificate keeps whatever value it
            // already had.
            if (!string.IsNullOrEmpty(preferredCertificate))
            {
                // Names are compared case-insensitively under the current culture. If two
                // certificates share the name, the priority list decides, and failing that the
                // first match wins.
                var certificates = _certificates
                    .Where(cert => string.Equals(cert.Name, preferredCertificate,
                        StringComparison.CurrentCultureIgnoreCase)).ToList();
                _provider.SecureCertificate =
                    certificates.GetFirstPrioritizedCertificate(_certificatePriorities ?? []) ??
                    certificates.FirstOrDefault();
            }
        }
        else
        {
            // Interactive login uses the user's selection, which may be null and is caught just
            // below.
            _provider.SecureCertificate = action.SelectedCertificate;
        }

        if (_provider.SecureCertificate is null)
        {
            Log.Info("No authentication certificate found.");
            action.Pin = null;
            action.ErrorMessage = new ErrorMessage("No authentication certificate found.");
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // CleanPin drops the cached PIN before any signing attempt.
        if (action.CleanPin)
        {
            _certificateProvider.SecureCertificate?.RemoveCertificatePin();
        }
        action.UsePinCaching = _settingsManager.PinCaching;
        // Clears the PIN UI flag when caching is off; the required-PIN check below can set it
        // again.
        if (!action.UsePinCaching && action.ShowPinUi)
        {
            action.ShowPinUi = false;
        }

        SmartCardProperties? cardProperties = null;
        try
        {
            // Reading card properties can throw a CryptographicException, which is treated as a
            // recoverable input error.
            cardProperties = _certificateProvider.GetSmartCardProperties();
        }
        catch (CryptographicException e)
        {
            Log.Error("Error while getting smartcard properties. " + e.Message);
            Log.Debug(e.ToString());
            action.Pin = null;
            action.ErrorMessage = new ErrorMessage(e.Message);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // PIN prompting runs when caching is on or HardwarePin is not true, including when
        // properties are null. For example, with caching off and HardwarePin true, the block is
        // skipped and signing proceeds with whatever Pin the action holds.
        if (action.UsePinCaching || cardProperties?.HardwarePin is not true)
        {
            // Without card properties no PIN is treated as required.
            var pinRequired = cardProperties?.PinRequired ?? false;
            // Cancelling clears the PIN and both UI flags, then waits for new input without
            // signing.
            if (action.CancelPinUi)
            {
                action.Pin = null;
                action.ShowPinUi = false;
                action.CancelPinUi = false;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }
            // When a PIN is required and none was entered, the PIN UI is shown; the next
            // submission carries the PIN back here.
            if (pinRequired && action.Pin is null && !action.CancelPinUi && !action.ShowPinUi)
            {
                action.ShowPinUi = true;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }
        }

        // Prepare client proof
        _certificateProvider.SignedData = null;

        // SignedData was cleared just before, so a stale value cannot pass the null check after
        // signing.
        try
        {
            _certificateProvider.CreateSignedData(action.Pin);
        }
        catch (CryptographicException e)
        {
            Log.Warn("Failed to sign data using certificate: " + e.Message);
            Log.Debug(e.ToString());
            // After a signing failure the cached PIN is removed so the same value is not offered
            // again.
            CleanSettings();
            action.ErrorMessage = new ErrorMessage(e.Message);
            action.Pin = null;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // Signing returned without producing data, so the user is asked again with no message.
        if (_certificateProvider.SignedData is null)
        {
            action.Pin = null;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        ErrorMessage? errorMessage = null;
        try
        {
            // The base login can throw the onboarding, failover and error-message exceptions
            // handled below.
            await LoginAsync();
            _certificateProvider.SignedData = null;

            // Settings must be stored before CleanUpAsync, because StoreSettingsAsync caches
            // action.Pin and CleanUpAsync disposes it.
            await StoreSettingsAsync(action).ConfigureAwait(false);
            await CleanUpAsync(action).ConfigureAwait(false);
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            return;
        }
        catch (OnBoardingOtpException)
        {
            // The server wants OTP onboarding. Settings are kept and the seed is fetched, and on
            // success the flow finishes in the OnBoardingOtp state.
            await StoreSettingsAsync(action).ConfigureAwait(false);
            await AppSettings.Setup.UpdateIdentityProviderAsync(_provider).ConfigureAwait(false);
            try
            {
                LoginData.OnBoardingOtpSeed = await InitializeOnBoardingOtpSeedAsync().ConfigureAwait(false);
                await CleanUpAsync(action).ConfigureAwait(false);
                await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
                return;
            }
            catch (CollectiveFailoverPendingException)
            {
                Log.Info("Certificate login aborted due to collective failover during onboarding OTP setup.");
                return;
            }
            catch (ErrorMessageException e)
            {
                // Falls through to the shared failure handling at the end of the method.
                errorMessage = e.ErrorMessage;
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("Certificate login aborted due to collective failover during login.");
            return;
        }
        catch (IOErrorMessageException e)
        {
            // During auto login the error is shown with AutoLoginOngoing set, and the exception is
            // rethrown to the caller.
            if (AutoLoginOngoing)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.AutoLoginOngoing = true;
                await RequestNewInputAsync(action, true).ConfigureAwait(false);
                throw;
            }
            errorMessage = e.ErrorMessage;
        }
        catch (ErrorMessageException e)
        {
            errorMessage = e.ErrorMessage;
        }

        // Shared failure path: clears the signed data and PIN, then shows the error.
        _certificateProvider.SignedData = null;
        action.Pin = null;
        action.ErrorMessage = errorMessage;
        await RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private async Task<(List<CertificatePrioritiesContract>?
        certificatePriorities,
        SubjectAlternativeNameSelection? sanSelection)?>
            GetCertificateProviderSettingsAsync()
    {
        // Any exception is logged and turned into null, so callers keep their current settings.
        try
        {
            var providerDetails = await FetchProviderDetailsAsync().ConfigureAwait(false);
            if (providerDetails is null)
            {
                Log.Warn("Certificate provider details were unavailable.");
                return null;
            }

            // The SAN type from the provider details is converted into the selection used by
            // FilterBySubjectAlternativeName.
            return (providerDetails.CertificatePriorities,
                CertificateManager.ToSubjectAlternativeNameSelection(providerDetails.CertificateSanType));
        }
        catch (Exception e)
        {
            Log.Warn("Failed to download additional certificate provider details: '" + e.Message + "'");
        }
        return null;
    }

    private async Task<(List<SecureCertificate> certificateList, ErrorMessage? errorMessage)> GetCertificatesAsync()
    {
        // On every handled failure this empty list is returned along with a message.
        var certificateList = new List<SecureCertificate>();

        try
        {
            // Re-Populate Authentication Certificates
            var authenticationCertificates = await _secureStorage.FetchAuthenticationCertificatesAsync()
                .ConfigureAwait(false);
            // Sorts by priority, then filters by SAN selection; unset settings default to no
            // priorities and FirstSupported.
            certificateList = authenticationCertificates
                .SortCertificates(_certificatePriorities ?? [])
                .FilterBySubjectAlternativeName(_certificateSanSelection ?? SubjectAlternativeNameSelection.FirstSupported);
        }
        catch (CryptographicException e)
        {
            Log.Error("Failed to get the list of certificates. " + e.Message);
            Log.Debug(e.ToString());
            return (certificateList, new ErrorMessage(e.Message));
        }
        catch (DllNotFoundException)
        {
            // A missing native library and an unsupported platform map to fixed display messages;
            // other exception types propagate.
            return (certificateList, new ErrorMessage(DisplayMessages.CertificateLibraryError));
        }
        catch (NotImplementedException)
        {
            return (certificateList, new ErrorMessage(DisplayMessages.CertificateNotSupported));
        }
        return (certificateList, null);
    }

    private async Task StoreSettingsAsync(CertificateLoginAction action)
    {
        await AppSettings.Setup.UpdateIdentityProviderAsync(_provider).ConfigureAwait(false);
        // The PIN is cached only when caching is enabled and a PIN was actually entered.
        if (action?.UsePinCaching == true && action.Pin is not null)
        {
            _certificateProvider.SecureCertificate?.StoreCertificatePin(action.Pin);
        }
    }

    /// <inheritdoc />
    protected override Task CleanUpAsync(CertificateLoginAction action)
    {
        // Disposes the PIN, so this must run after anything that still reads action.Pin.
        action.Pin?.Dispose();
        return Task.CompletedTask;
    }

    private void CleanSettings()
    {
        // Used after a signing failure so a cached PIN is not reused.
        _certificateProvider.SecureCertificate?.RemoveCertificatePin();
    }

    /// <inheritdoc />
    protected override void RemoveErrorMessages(CertificateLoginAction action)
    {
    }
}
