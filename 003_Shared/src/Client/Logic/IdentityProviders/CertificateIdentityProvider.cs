/*
 * Authenticates with a client certificate. It signs the certificate's current UTC time bytes, with
 * a PIN when one is given, and packs the Base64 time, Base64 signature and Base64 DER certificate
 * into SignedData for the login contract. CreateAuthenticationContract reuses SignedData when it
 * is set and signs only when it is null, and DiscardToken clears it so the next contract is signed
 * afresh. The PIN comes from the certificate first and otherwise from RenewalPin, which is
 * disposed and cleared once a contract is built.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Shared.Cryptography;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Telemetry;
using Convert = System.Convert;

namespace Shared.Client.Logic.IdentityProviders
{
    public class CertificateIdentityProvider : IdentityProvider, IRememberMe
    {
        [JsonIgnore] public List<CertificatePrioritiesContract>? CertificatePriorities { get; }

        [JsonIgnore] public SubjectAlternativeNameSelection CertificateSanSelection { get; }

        /// <summary>
        /// Leaves Name, CertificatePriorities and CertificateSanSelection at their defaults; the
        /// two getter-only properties can get values only through the other constructor.
        /// </summary>
        public CertificateIdentityProvider()
        {
        }

        /// <summary>
        /// Converts the optional SAN type string into a selection once, through CertificateManager,
        /// and keeps the priority list as passed, which may be null.
        /// </summary>
        public CertificateIdentityProvider(string name, List<CertificatePrioritiesContract>? certificatePriorities = null, string? certificateSanType = null) : base(name)
        {
            CertificatePriorities = certificatePriorities;
            CertificateSanSelection = CertificateManager.ToSubjectAlternativeNameSelection(certificateSanType);
        }

        [JsonIgnore] public override string AuthenticationFailureMessage => DisplayMessages.CertificateFailed;
        [JsonIgnore] public override string Type => "CertificateProvider";

        /// <summary>
        /// SecureCertificate is written to JSON as secureCertificate, while the priorities, SAN
        /// selection, signed data and renewal PIN are excluded and exist only in memory.
        /// </summary>
        [JsonPropertyName("secureCertificate")]
        public SecureCertificate? SecureCertificate { get; set; }

        [JsonIgnore] public SignedData SignedData { get; set; }

        /// <summary>
        /// When set, a PIN failure while signing is raised as a plain CryptographicException
        /// instead of the cached-PIN one, and CreateAuthenticationContract falls back to it when
        /// the certificate supplies no PIN.
        /// </summary>
        [JsonIgnore] public SecureString? RenewalPin { get; set; }

        /// <summary>
        /// Constructs a signed blob of data for authentication.
        /// </summary>
        /// <returns>Base64 encoded signature and the corresponding certificate</returns>
        public SignedData CreateSignedData(SecureString? pin = null)
        {
            if (SecureCertificate == null)
            {
                throw new CryptographicException(DisplayMessages.CertificateSignError);
            }

            // The same UTC bytes are signed and also sent Base64-encoded as Data, so Data and
            // Signature always describe identical input.
            var utcBytes = SecureCertificate.GetUtcTime();

            var utcString = Convert.ToBase64String(utcBytes);

            byte[]? signature;
            try
            {
                signature = SecureCertificate.SignData(utcBytes, pin);
            }
            catch (Exception ex)
            {
                // With no PIN the original exception is rethrown unchanged; with a PIN and
                // RenewalPin set a CryptographicException is thrown; with a PIN and no RenewalPin
                // a CryptographicCachedPinException is thrown. Only the original message is
                // carried over.
                Log.Warn("Failed to sign data. " + ex.Message);
                Log.Debug(ex.ToString());
                if (pin != null)
                {
                    // If the heartbeat is what failed then throw a verbose cryptographic exception to cause a re-login
                    if (RenewalPin != null)
                    {
                        throw  new CryptographicException(ex.Message);
                    }
                    // otherwise throw a more specific cryptographic exception to forget the PIN
                    throw new CryptographicCachedPinException(ex.Message);
                }

                throw;
            }

            var bytes = SecureCertificate?.FetchDer();

            if (bytes == null || signature == null)
            {
                throw new CryptographicException(DisplayMessages.CertificateSignError);
            }
            
            var signatureString = Convert.ToBase64String(signature);
            var certificateString = Convert.ToBase64String(bytes);

            // The result is cached on the provider as well as returned, which lets
            // CreateAuthenticationContract skip signing until DiscardToken clears it.
            SignedData = new SignedData
            {
                Data = utcString,
                Certificate = certificateString,
                Signature = signatureString
            };

            return SignedData;
        }

        public SmartCardProperties? GetSmartCardProperties()
        {
            return SecureCertificate?.GetSmartCardProperties();
        }

        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            var pin = SecureCertificate?.FetchCertificatePin();
            // The pin has been moved into the RenewalPin because of the HeartBeat check
            // Default is null it's set to the cachedPin when creating the handler. 
            if (pin == null && RenewalPin != null)
            {
                pin = RenewalPin;
            }

            // If signing throws here, the exception leaves before the disposal steps below, so
            // RenewalPin stays set and neither PIN is disposed.
            if (SignedData == null)
            {
                CreateSignedData(pin);
            }

            // Consume the Renewal Pin
            RenewalPin?.Dispose();
            RenewalPin = null;

            // Also, cacheType of none would pass a null pin into this method from handlerData
            pin?.Dispose();

            // SignedData is non-null here because CreateSignedData either assigns it or throws.
            return new LoginContract
            {
                ProviderName = Name,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName,
                SignedData = SignedData!
            };
        }

        public override bool RequireUiAction => SecureCertificate?.RequiresPin ?? true;

        /// <summary>
        /// True only when a PIN is required, it is not entered on hardware and the certificate
        /// holds no PIN yet; a missing certificate gives false.
        /// </summary>
        public bool GuiPinRequired =>
            (SecureCertificate?.RequiresPin ?? false) &&
            SecureCertificate?.HardwarePin == false &&
            SecureCertificate?.FetchCertificatePin() == null;

        [JsonIgnore]
        public bool RememberMe
        {
            // Always reads false; setting true clears the certificate's RequiresPin and setting
            // false sets it, while without a certificate the set does nothing.
            get => false;
            set
            {
                if (SecureCertificate == null) return;
                SecureCertificate.RequiresPin = !value;
            }
        }

        public override void DiscardToken(bool discardOfflineTokens = false)
        {
            // Clearing the cached signature makes the next CreateAuthenticationContract sign a
            // fresh UTC time.
            SignedData = null;
        }

        public override string? CreateDistinguishedOnBoardingCookieKey()
        {
            var name = SecureCertificate?.Name;
            // The key joins provider and certificate names, e.g. provider "Corp" and certificate
            // "alice" give "Corp-alice"; a null or empty certificate name gives null.
            return !string.IsNullOrEmpty(name) ? CreateDistinguishedOnBoardingCookieKey(name) : null;
        }

        public override ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings, bool isRemedy)
        {
            return factory.CreateCertificateHandler(this, appSettings.AutoSaml);
        }
        
        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData, SigninTelemetryScope signinTelemetry)
        {
            return new ConnectCertificateLoginHandler(actionCenter, appSettings, controllerLoginApi, this, settingsManager, secureStorage, loginData, signinTelemetry, this);
        }
        public override string ToString()
        {
            return "Certificate: " + SecureCertificate?.Name;
        }
    }
}
