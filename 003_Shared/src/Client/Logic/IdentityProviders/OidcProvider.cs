/*
 * Keeps an OpenID Connect provider's endpoints and client settings together with the tokens
 * obtained for it, none of which are written to JSON. The ID and access tokens are copied into the
 * login contract. Creating a login handler clears them first but keeps any refresh token, whose
 * presence alone sets CanRefreshTokens. The on-boarding cookie key uses a username read from the
 * ID token payload, and UpdateDetails merges newer details from a provider description without
 * losing values it leaves null.
 */
using System.Text.Json;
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
using Shared.Debug;
using Shared.Telemetry;
using Shared.Utility;

namespace Shared.Client.Logic.IdentityProviders
{
    public class OidcProvider : IdentityProvider
    {
        [JsonIgnore] public override string AuthenticationFailureMessage => DisplayMessages.OidcFailed;

        [JsonIgnore] public override string Type => "OidcProvider";

        [JsonIgnore] public string? IdToken { get; set; }
        [JsonIgnore] public string? AccessToken { get; set; }
        [JsonIgnore] public string? RefreshToken { get; set; }
        [JsonIgnore] public string? Username { get; set; }

        [JsonIgnore] public string? ClientId { get; private set; }
        [JsonIgnore] public string? AuthUrl { get; private set; }
        [JsonIgnore] public string? TokenUrl { get; private set; }
        [JsonIgnore] public string? Scope { get; private set; }

        /// <summary>
        /// Both the ID and access token must be non-empty; a refresh token alone does not count.
        /// </summary>
        public bool HasTokens =>
            !string.IsNullOrEmpty(IdToken)
            && !string.IsNullOrEmpty(AccessToken);

        public override bool RequireUiAction => true;
        [JsonIgnore] public string? GoogleClientSecret { get; private set; }
        [JsonIgnore] public bool GoogleWantsRefreshToken { get; private set; }
        public override bool CanRefreshTokens => !string.IsNullOrEmpty(RefreshToken);

        public OidcProvider(string name, string authUrl, string tokenUrl, string clientId, string scope, 
            string? googleClientSecret, bool googleWantsRefreshToken) : base(name)
        {
            AuthUrl = authUrl;
            TokenUrl = tokenUrl;
            ClientId = clientId;
            Scope = scope;
            
            GoogleClientSecret = googleClientSecret;
            GoogleWantsRefreshToken = googleWantsRefreshToken;
        }
        
        
        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData, SigninTelemetryScope signinTelemetry)
        {
            // DiscardToken with its default argument clears the ID and access tokens but leaves
            // RefreshToken, so starting a new login does not change CanRefreshTokens.
            DiscardToken();
            return  new ConnectOidcLoginHandler(actionCenter, appSettings, controllerLoginApi, secureStorage,
                providerHandlerFactory, loginData, signinTelemetry, this);
        }

        public override ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings, bool isRemedy)
        {
            // The handler receives the browser host, auto-SAML flag and remedy flag along with
            // this provider.
            return factory.CreateOidcHandler(this, appSettings.BrowserHost, appSettings.AutoSaml, isRemedy);
        }

        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            return new LoginContract
            {
                ProviderName = Name,
                IdToken = IdToken,
                AccessToken = AccessToken,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName
            };
        }

        public static string ParseUserName(string idToken)
        {
            var parsedUserName = "";
            var payload = idToken.Split(".");
            if (payload.Length < 2)
            {
                return parsedUserName;
            }

            try
            {
                using var jsonPayload = JsonDocument.Parse(Base64UrlEncoder.Decode(payload[1]));
                var root = jsonPayload.RootElement;
                if (root.TryGetProperty("preferred_username", out var preferred_username))
                {
                    parsedUserName = preferred_username.GetString();
                }
                else if (root.TryGetProperty("email", out var email))
                {
                    parsedUserName = email.GetString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed parsing IdToken: " + ex.Message + ".");
            }

            return parsedUserName;
        }

        public override string? CreateDistinguishedOnBoardingCookieKey()
        {
            // No key is made unless both tokens are present, even if Username was set earlier.
            if ((IdToken is null) || (AccessToken is null))
            {
                return null;
            }

            // Username is kept only when parsing returns null; an empty parse result overwrites it
            // with an empty string, which makes the key null.
            Username = ParseUserName(IdToken) ?? Username;

            return !string.IsNullOrEmpty(Username) ? CreateDistinguishedOnBoardingCookieKey(Username) : null;
        }

        public override void DiscardToken(bool discardOfflineTokens = false)
        {
            IdToken = null;
            AccessToken = null;

            // RefreshToken survives unless offline tokens are discarded too: DiscardToken() keeps
            // it and DiscardToken(true) clears it.
            if (discardOfflineTokens)
            {
                RefreshToken = null;
            }
        }

        public void UpdateDetails(ProviderNameObject providerNameObject)
        {
            // Each string field keeps its current value when the description leaves it null, but
            // GoogleWantsRefreshToken is a plain bool and is always overwritten with the
            // description's value.
            AuthUrl = providerNameObject.AuthUrl ?? AuthUrl;
            TokenUrl = providerNameObject.TokenUrl ?? TokenUrl;
            Scope = providerNameObject.Scope ?? Scope;
            ClientId = providerNameObject.ClientId ?? ClientId;
            
            GoogleClientSecret = providerNameObject.GoogleClientSecret ?? GoogleClientSecret;
            GoogleWantsRefreshToken = providerNameObject.GoogleWantsRefreshToken;
        }
    }
}
