/*
 * Signs in with a username and password held only in memory and copied into the login contract,
 * while the remember-me flag is written to JSON as rememberMe next to the base Name. Its provider
 * handler is a CredentialHandler made directly, and the username also forms the on-boarding cookie
 * key.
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
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Telemetry;

namespace Shared.Client.Logic.IdentityProviders
{
    public class CredentialProvider : IdentityProvider, IRememberMe
    {
        private bool _rememberMe;

        /// <summary>
        /// Leaves Credentials null; the contract and cookie-key methods cope with that through
        /// null-conditional access.
        /// </summary>
        public CredentialProvider()
        {
        }

        [JsonIgnore] public override string AuthenticationFailureMessage => DisplayMessages.InvalidPassword;
        [JsonIgnore] public override string Type => "CredentialProvider";

        [JsonPropertyName("rememberMe")]
        public bool RememberMe
        {
            get => _rememberMe;
            set { _rememberMe = value; }
        }

        [JsonIgnore] public Credentials Credentials { get; set; }

        /// <summary>
        /// Always false: this provider never reports a needed UI action.
        /// </summary>
        public override bool RequireUiAction => false;

        public CredentialProvider(string name, bool rememberMe, Credentials credentials) : base(name)
        {
            RememberMe = rememberMe;
            Credentials = credentials;
        }

        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            // With null Credentials the contract carries a null username and password instead of
            // throwing.
            var password = Credentials?.Password;
            return new LoginContract
            {
                ProviderName = Name,
                Username = Credentials?.Username,
                Password = password,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName
            };
        }
        
        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData, SigninTelemetryScope signinTelemetry)
        {
           return new ConnectCredentialsLoginHandler(actionCenter, appSettings, controllerLoginApi, secureStorage,
                settingsManager, loginData, signinTelemetry, this);
        }

        public override ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings, bool isRemedy)
        {
            // A new CredentialHandler wrapping this provider is returned on each call.
            return new CredentialHandler(this);
        }

        public override string? CreateDistinguishedOnBoardingCookieKey()
        {
            var username = Credentials?.Username;
            // For provider "Corp" and username "bob" the key is "Corp-bob"; a null or empty
            // username, or no credentials at all, gives null.
            return !string.IsNullOrEmpty(username) ? CreateDistinguishedOnBoardingCookieKey(username) : null;
        }

        public override string ToString()
        {
            return $"RememberMe: {RememberMe}, Credentials: {Credentials}";
        }
    }
}
