/*
 * Builds the data contract for the login screen from the current login action. GetContract
 * combines the shared setup contract with a login-view contract and an MFA contract. The
 * login-view part comes from small getters that pattern-match the action's runtime type and fall
 * back to false or null when the action does not carry that field. The view type comes from the
 * action type or, when the action type names none, from the identity provider of the selected
 * profile in Setup.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data
{
    public class LoginView
    {
        private readonly Setup _setup;

        public LoginView(Setup setup)
        {
            _setup = setup;
        }

        /// <summary>
        /// The view type string is resolved first through ViewFromAction, which may consult the
        /// selected profile; the remaining fields are read from the action alone.
        /// </summary>
        private LoginViewContract CreateLoginContract(ILoginAction loginAction)
        {
            string type = ViewFromAction(loginAction).Value;

            return new LoginViewContract
            {
                RememberMe = GetRememberMe(loginAction),
                Type = type,
                CertificateLogin = GetCertificateLogin(loginAction),
                ExternalProcessing = GetExternalProcessing(loginAction),
                ExternalError = GetExternalError(loginAction),
                LogoutMessage = GetLogoutMessage(loginAction),
                UseStoredCredentials = GetUseStoredCredentials(loginAction),
                Provider = GetProviderName(loginAction),
                Username = GetUsername(loginAction),
                AutoLoginOngoing = GetAutoLoginOngoing(loginAction),
            };
        }

        /// <summary>
        /// Only actions implementing IAuthenticationsAction carry a remember-me choice; for any
        /// other action this is false.
        /// </summary>
        private static bool GetRememberMe(ILoginAction loginAction)
        {
            return loginAction is IAuthenticationsAction action ? action.RememberMe : false;
        }

        private static string GetLogoutMessage(ILoginAction loginAction)
        {
            return loginAction.LogoutErrorMessage?.Message;
        }

        private static bool GetUseStoredCredentials(ILoginAction loginAction)
        {
            return loginAction is CredentialsLoginAction action ? action.UseStoredCredentials : false;
        }

        /// <summary>
        /// Only credential, external and OTP onboarding actions carry a username; any other action
        /// gives null.
        /// </summary>
        private static string GetUsername(ILoginAction loginAction)
        {
            return loginAction switch
            {
                CredentialsLoginAction action => action.Username,
                ExternalLoginAction action => action.Username,
                OnBoardingOtpAction action => action.Username,
                _ => null
            };
        }

        private static string GetProviderName(ILoginAction loginAction)
        {
            return loginAction is ExternalLoginAction action ? action.Provider : null;
        }

        private static bool GetExternalProcessing(ILoginAction loginAction)
        {
            return loginAction is IProcessingAction action ? action.Processing : false;
        }

        /// <summary>
        /// Null when the action has no error; otherwise copies Code and Message into a new contract
        /// object.
        /// </summary>
        private static ErrorContract GetExternalError(ILoginAction loginAction)
        {
            if (loginAction.ErrorMessage == null)
            {
                return null;
            }

            return new ErrorContract
            {
                Code = loginAction.ErrorMessage.Code,
                Message = loginAction.ErrorMessage.Message
            };
        }

        private static bool GetAutoLoginOngoing(ILoginAction loginAction)
        {
            return loginAction is AuthenticationLoginAction action ? action.AutoLoginOngoing : false;
        }

        /// <summary>
        /// Checks types in a fixed order and returns at the first match. For OTP onboarding, FIDO2
        /// wins over Push: an action with both flags set gives mfaFido2, or mfaFido2Pin when a PIN
        /// is required, and one with neither flag gives mfaCode.
        /// </summary>
        private ViewType ViewFromAction(ILoginAction loginAction)
        {
            if (loginAction is ExternalLoginAction)
            {
                return ViewType.Saml;
            }

            if (loginAction is CredentialsLoginAction)
            {
                return ViewType.Credentials;
            }

            if (loginAction is CertificateLoginAction)
            {
                return ViewType.Certificate;
            }

            if (loginAction is OnBoardingOtpAction otpAction)
            {
                if (otpAction.FIDO2)
                {
                    if (otpAction.FIDO2PinRequired)
                    {
                        return ViewType.MfaFido2Pin;
                    }

                    return ViewType.MfaFido2;
                }

                if (otpAction.Push)
                {
                    return ViewType.MfaPush;
                }

                return ViewType.MfaCode;
            }

            // Type is not set by the LoginAction so the type is determined by the stored configuration
            IdentityProvider provider = _setup.SelectedProfile?.IdentityProvider;

            // With no selected profile the provider is null, which ViewFromStoredConfig maps to
            // the setup view.
            return ViewFromStoredConfig(provider);
        }

        /// <summary>
        /// Maps the provider's runtime type; any other provider type, or null, falls through to
        /// Setup.
        /// </summary>
        private ViewType ViewFromStoredConfig(IdentityProvider provider)
        {
            return provider switch
            {
                CredentialProvider => ViewType.Credentials,
                CertificateIdentityProvider => ViewType.Certificate,
                SamlProvider => ViewType.Saml,
                _ => ViewType.Setup
            };
        }

        /// <summary>
        /// Null for any action that is not a certificate login. A null certificate list stays null
        /// instead of becoming empty, and a missing selected certificate or PIN stays null.
        /// </summary>
        private static CertificateLoginContract GetCertificateLogin(ILoginAction loginAction)
        {
            if (loginAction is CertificateLoginAction certificateLoginAction)
            {
                CertificateLoginContract loginData = new CertificateLoginContract
                {
                    Certificates = certificateLoginAction.Certificates?.Select(ConvertCertToContract).ToList(),
                    SelectedCertificate = certificateLoginAction.SelectedCertificate != null ?
                        ConvertCertToContract(certificateLoginAction.SelectedCertificate) : null,
                    RequirePin = certificateLoginAction.ShowPinUi,
                    Pin = certificateLoginAction.Pin?.ToSystemString()
                };

                return loginData;
            }

            return null;
        }

        /// <summary>
        /// The contract's thumbprint is taken from the certificate's Id. Validity dates are
        /// formatted with the current culture, so the same certificate yields different strings
        /// under different user locales.
        /// </summary>
        private static CertificateContract ConvertCertToContract(SecureCertificate certificate)
        {
            return new CertificateContract
            {
                Name = certificate.Name,
                Thumbprint = certificate.Id,
                Issuer = certificate.Issuer,
                SubjectAlternativeName = certificate.SubjectAlternativeName,
                ValidFrom = certificate.ValidFrom.ToString(System.Globalization.CultureInfo.CurrentCulture),
                ValidTo = certificate.ValidTo.ToString(System.Globalization.CultureInfo.CurrentCulture),
                HasPriority = certificate.HasPriority
            };
        }

        /// <summary>
        /// For any action other than OTP onboarding, every text field is an empty string and
        /// NotSupported is false, so a contract is always returned. For OTP actions the values are
        /// copied as they are and may be null.
        /// </summary>
        private static MfaContract CreateMfaContract(ILoginAction loginAction)
        {
            string message = "";
            string barcode = "";
            string secret = "";
            string url = "";
            string inputType = "";
            bool notSupported = false;

            if (loginAction is OnBoardingOtpAction otpAction)
            {
                message = otpAction.Message;
                barcode = otpAction.Barcode;
                secret = otpAction.Secret;
                url = otpAction.OtpAuthUrl;
                inputType = otpAction.InputType;
                notSupported = otpAction.NotSupported;
            }

            return new MfaContract
            {
                OtpBarcode = barcode,
                OtpMessage = message,
                OtpSecret = secret,
                OtpAuthUrl = url,
                InputType = inputType,
                NotSupported = notSupported,
            };
        }

        /// <summary>
        /// The setup and MFA parts are built for every action, including actions that are not MFA
        /// steps.
        /// </summary>
        public LoginDataContract GetContract(ModelData model, ILoginAction loginAction)
        {
            return new LoginDataContract
            {
                Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_setup, model),
                LoginView = CreateLoginContract(loginAction),
                Mfa = CreateMfaContract(loginAction)
            };
        }

        /// <summary>
        /// String-valued view type. Each static property creates a new instance on every read and
        /// equality is not overridden, so two reads of the same kind are different references;
        /// compare Value instead.
        /// </summary>
        public class ViewType
        {
            private ViewType(string value) => Value = value;

            public string Value { get; }

            public static ViewType Setup => new("setup");

            public static ViewType Credentials => new("credentials");

            public static ViewType Saml => new("saml");

            public static ViewType Certificate => new("certificate");

            public static ViewType MfaFido2 => new("mfaFido2");

            public static ViewType MfaFido2Pin => new("mfaFido2Pin");

            public static ViewType MfaPush => new("mfaPush");

            public static ViewType MfaCode => new("mfaCode");
        }

    }
}
