/*
 * Provides the base for the sign-in providers and turns a controller provider description into a
 * concrete provider. JSON is polymorphic on a "type" property, so stored providers come back as
 * their own subclass. Each subclass builds its login contract, provider handler and login handler,
 * and supplies the user part of an on-boarding cookie key that the base joins to Name.
 */
using System.Text.Json.Serialization;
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
using Shared.Client.Resources;
using Shared.Telemetry;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// The discriminator strings are what stored JSON carries, so renaming one stops existing data
    /// from deserializing as that subclass; the certificate provider's value is
    /// "CertificateProvider", not its class name.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(OidcProvider), typeDiscriminator: "OidcProvider")]
    [JsonDerivedType(typeof(SamlProvider), typeDiscriminator: "SamlProvider")]
    [JsonDerivedType(typeof(CredentialProvider), typeDiscriminator: "CredentialProvider")]
    [JsonDerivedType(typeof(CertificateIdentityProvider), typeDiscriminator: "CertificateProvider")]
    public abstract class IdentityProvider
    {
        public abstract string AuthenticationFailureMessage { get; }
        /// <summary>
        /// Excluded from JSON; each subclass returns the same string as its discriminator.
        /// </summary>
        [JsonIgnore] public virtual string Type => "";

        [JsonPropertyName("name")] public string Name { get; set; }

        protected IdentityProvider()
        {
        }

        protected IdentityProvider(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower, e.g. "RADIUS", "Ldap" and "credentials"
        /// all give a CredentialProvider with RememberMe off and empty credentials. Every branch
        /// returns a new provider or throws ErrorMessageException, so null is not returned here.
        /// </summary>
        public static IdentityProvider? CreateDefaultProviderFromContract(ProviderNameObject contract)
        {
            switch (contract.Type.ToLower())
            {
                case ("radius"):
                case ("localdatabase"): // deprecated
                case ("ldap"): // deprecated
                case ("credentials"):
                {
                    return new CredentialProvider(contract.Name, false, new Tokens.Credentials());
                }
                case ("saml"):
                {
                    // A SAML provider starts without a token; only the redirect URL comes from the
                    // contract.
                    return new SamlProvider(contract.Name, null, contract.RedirectUrl);
                }
                case ("oidc"):
                {
                    // Both URLs are required for OIDC; client ID, scope and the Google fields are
                    // passed on as they are.
                    if ((contract.AuthUrl == null) || (contract.TokenUrl == null))
                    {
                        Log.Warn("Attempting to construct OIDC provider with null AuthUrl or TokenUrl.");
                        throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                    }

                    return new OidcProvider(contract.Name, 
                        contract.AuthUrl, contract.TokenUrl, contract.ClientId, contract.Scope,
                        contract.GoogleClientSecret, contract.GoogleWantsRefreshToken);
                }
                case ("certificate"):
                case ("ldapcertificate"): //deprecated
                {
                    return new CertificateIdentityProvider(contract.Name, contract.CertificatePriorities, contract.CertificateSanType);
                }
                default: 
                    Log.Warn("Unimplemented provider: " + contract.Type.ToLower());
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }
        }

        /// <summary>
        /// Defaults for subclasses to override: no UI action and no token refresh.
        /// </summary>
        public virtual bool RequireUiAction => false;
        public virtual bool CanRefreshTokens => false;

        public virtual void DiscardToken(bool discardOfflineTokens = false)
        {
        }

        /// <summary>
        /// Joins Name and the given value with a hyphen, so Name "Corp" and "alice" give
        /// "Corp-alice".
        /// </summary>
        public string CreateDistinguishedOnBoardingCookieKey(string username)
        {
            return Name + "-" + username;
        }

        public abstract LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo);
        public abstract ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData,
            SigninTelemetryScope signinTelemetry);

        public abstract ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings, bool isRemedy);

        /// <summary>
        /// Subclasses return null when they have no username to build a key from.
        /// </summary>
        public abstract string? CreateDistinguishedOnBoardingCookieKey();
    }
}
