using System;
using System.Net.Http;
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
using Shared.Client.Resources;
using Shared.Telemetry;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
///     SamlProvider data model.
/// </summary>
public class SamlProvider : IdentityProvider
{
    [JsonIgnore]
    public override string AuthenticationFailureMessage => DisplayMessages.SamlFailed;

    /// <summary>
    /// Hides the base Username and is not serialized, so code that sees this object as the base
    /// type reads the base property instead.
    /// </summary>
    [JsonIgnore]
    public new string Username { get; set; }

    [JsonIgnore]
    public override string Type => "SamlProvider";

    /// <summary>
    /// Hides the base Token. The SAML response lives here only in memory and is sent as
    /// SAMLResponse in the login contract.
    /// </summary>
    [JsonIgnore]
    public new string Token { get; set; }

    [JsonIgnore]
    public string RedirectUrl { get; set; }

    public SamlProvider()
    {
    }

    /// <summary>
    /// The token passed in is kept until DiscardToken or the next CreateLoginHandler call clears
    /// it.
    /// </summary>
    public SamlProvider(string name, string token, string redirectUrl) : base(name)
    {
        RedirectUrl = redirectUrl;
        Token = token;
    }

    /// <summary>
    ///     Creates a new login handler instance for this provider. To be called during login flow.
    /// </summary>
    /// <returns></returns>
    public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData,
        SigninTelemetryScope signinTelemetry)
    {
        // Clear any previous token that could've been left over from sign-out.
        DiscardToken();

        return new ConnectSamlLoginHandler(actionCenter, appSettings, controllerLoginApi, providerHandlerFactory,
            loginData, signinTelemetry, this);
    }

    /// <summary>
    ///     Creates a new provider handler instance for this provider.
    /// </summary>
    /// <param name="factory"></param>
    /// <param name="appSettings"></param>
    /// <returns></returns>
    public override ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings,
        bool isRemedy)
    {
        // Auto sign-in for SAML comes from the app-wide AutoSaml setting, not from the provider
        // itself.
        return factory.CreateSamlHandler(this, appSettings.AutoSaml, isRemedy);
    }

    /// <summary>
    ///     Creates an authentication contract.
    /// </summary>
    /// <param name="deviceInfo"></param>
    /// <returns>The Authentication Contract.</returns>
    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract
        {
            ProviderName = Name,
            SAMLResponse = Token,
            DeviceId = deviceInfo.DeviceId,
            Platform = deviceInfo.Platform,
            Hostname = deviceInfo.MachineName
        };
    }

    /// <summary>
    ///     Discard pinned tokens.
    /// </summary>
    public override void DiscardToken(bool discardOfflineTokens = false)
    {
        // Only the in-memory token is dropped. The discardOfflineTokens flag has no effect for
        // SAML.
        Token = null;
    }

    /// <summary>
    ///     Create key for distinguished on-boarding cookie handling
    /// </summary>
    /// <returns>The key, or null if there is no token or no username. Does not validate the token.</returns>
    public override string CreateDistinguishedOnBoardingCookieKey()
    {
        // Without a token there is no signed-in session, so no per-user cookie key is made even if
        // a username is known.
        if (Token == null)
        {
            return null;
        }

        if (string.IsNullOrEmpty(Username))
        {
            return null;
        }

        return CreateDistinguishedOnBoardingCookieKey(Username);
    }
}
