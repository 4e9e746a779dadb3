/*
 * Signs a user in through OpenID Connect. It first tries a silent refresh-token exchange at the
 * provider's token endpoint; if that is skipped or fails, it starts an authorization-code flow in
 * the browser with a PKCE S256 challenge. ListenTokenAsync builds the authorize URL, creates an
 * OidcService that holds the expected state, and passes it to the shared
 * ExternalAuthenticationHandler, which starts the local listener and opens the browser. When a
 * code arrives, the handler exchanges it over the back channel. Both paths end in
 * HandleTokenResponseAsync, which copies the tokens onto the OidcProvider and persists the refresh
 * token. The verifier and state fields are shared by the challenge, the authorize URL and the code
 * exchange, so they are regenerated together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Telemetry;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client.Logic.IdentityProviders.Handler;

public class OidcHandler : ProviderHandler, IAutoAuth
{
    /// <summary>
    /// The factory gives this same instance to every SAML and OIDC handler it builds. It owns the
    /// listener and the browser, so CleanUp here tears down whichever flow it is running.
    /// </summary>
    private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;

    private readonly ISecureStorage _secureStorage;
    private readonly OidcProvider _oidcProvider;
    /// <summary>
    /// Stays null unless a browser host is given. When set, it becomes the base of the redirect URI
    /// and is sent as the Origin header on back-channel posts.
    /// </summary>
    private readonly string _browserOrigin;
    private readonly Boolean _remedy;

    /// <summary>
    /// Chosen once in the constructor. Both the authorize request and the code exchange send it, so
    /// the two always carry the same value.
    /// </summary>
    private readonly string _redirectUrl;

    /// <summary>
    /// Both start empty and are overwritten by each CreateCodeChallenge call. The code exchange
    /// reads _codeVerifier when the code arrives, so after a Retry the newest verifier is sent.
    /// </summary>
    private string _codeVerifier = string.Empty;
    private string _state = string.Empty;

    /// <summary>
    /// Cleared to null by the code-received callback and checked by Retry. Volatile makes each read
    /// see the latest write.
    /// </summary>
    private volatile OidcService _oidcService;

    public bool AutoAuth { get; }

    /// <summary>
    /// Single HttpClient instance reused for OIDC backchannel requests. See <c>PostFormRequestAsync</c>.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient();

    /// <summary>
    /// The redirect URI is chosen by precedence. UseSafariForAuthentication selects the custom
    /// scheme. Otherwise a browser host gives its https origin plus /oidc, and with no host the
    /// loopback URL on ExternalAuthenticationHandler.LocalPort is used.
    /// </summary>
    public OidcHandler(OidcProvider provider, ExternalAuthenticationHandler externalAuthenticationHandler,
        ISecureStorage secureStorage, ISettingsManager settingsManager, bool autoAuth, bool remedy, string browserHost)
        : base(provider)
    {
        _externalAuthenticationHandler = externalAuthenticationHandler;
        _secureStorage = secureStorage;
        _oidcProvider = provider;
        AutoAuth = autoAuth;
        _remedy = remedy;

        if (!string.IsNullOrEmpty(browserHost))
        {
            _browserOrigin = $"https://{browserHost}";
        }

        if (settingsManager.UseSafariForAuthentication)
        {
            _redirectUrl = "evsatix://oidc";
        }
        else
        {
            _redirectUrl = string.IsNullOrEmpty(_browserOrigin)
                ? $"http://localhost:{ExternalAuthenticationHandler.LocalPort}/oidc"
                : $"{_browserOrigin}/oidc";
        }
    }

    /// <summary>
    /// Disposes the listener, clears the active-flow flag and closes the browser through the shared
    /// external handler.
    /// </summary>
    public override void CleanUp()
    {
        _externalAuthenticationHandler.CleanUp();
    }

/// <summary>
///     Attempts to refresh the OAuth token using a refresh token. Only supported by the gui client.
/// </summary>
    public override async Task<bool> RenewUsingRefreshTokenOnlyAsync()
    {
        // With no refresh token, no request is made. The false result sends RenewTokenAsync on to
        // the browser flow.
        if (string.IsNullOrEmpty(_oidcProvider.RefreshToken))
        {
            return false;
        }

        try
        {
            // Captured before the await so the token-exchange span is created as a child of the
            // caller's activity.
            var parentActivity = Activity.Current;
            var response = await StratusTelemetry.RunChildActivityAsync(
                    parentActivity,
                    _ => StratusTelemetry.StartActivityWithCurrentMetadata(
                        "evsatix.signin.external_provider.token_exchange",
                        ActivityKind.Internal),
                    () => PostBackChannelTokenRefreshAsync())
                .ConfigureAwait(false);
            // A null result counts as failure but, unlike an OidcException, leaves the stored
            // refresh token in place.
            if (response == null)
            {
                Log.Warn("OIDC token refresh returned no parseable response. Aborting refresh.");
                return false;
            }

            await HandleTokenResponseAsync(response).ConfigureAwait(false);
            return true;
        }
        catch (IOErrorMessageException e)
        {
            Log.Warn(e.Message);
            // Network failures are rethrown with a generic display message. This exit comes before
            // the removal below, so the refresh token survives for a later attempt.
            throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
        }
        catch (OidcException e)
        {
            // An OidcException comes from a non-success HTTP status. It falls through to deleting
            // the refresh token from storage and memory, so the next renewal goes straight to the
            // browser.
            Log.Warn(e.Message);
        }

        if (_oidcProvider.Name != null)
        {
            await _secureStorage.RemoveOidcRefreshTokenAsync(_oidcProvider.Name).ConfigureAwait(false);
        }

        _oidcProvider.RefreshToken = null;
        return false;
    }

    /// <summary>
    /// Returns true only when the silent refresh succeeded. In remedy mode the refresh is skipped
    /// and the browser flow always starts. A connection error is rethrown only while auto-login is
    /// ongoing; otherwise it also falls back to the browser flow.
    /// </summary>
    public override async Task<bool> RenewTokenAsync(Func<Task> doneAsync, Guid? liveAppInstance = null,
        bool switchUser = false, bool autoLoginOngoing = false)
    {
        try
        {
            if (!_remedy && await RenewUsingRefreshTokenOnlyAsync().ConfigureAwait(false))
            {
                return true;
            }
        }
        catch (IOErrorMessageException)
        {
            if (autoLoginOngoing)
            {
                throw;
            }
        }

        // doneAsync is not called here. The code-received callback calls it, or StartAsync calls
        // it when the listener or browser fails to start.
        await ListenTokenAsync(doneAsync, switchUser, liveAppInstance).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// The ID and access tokens are always overwritten, even with null. A response without a
    /// refresh token keeps the existing one. A new refresh token is kept in memory but persisted
    /// only when an ID token supplies a username and the provider has a name.
    /// </summary>
    private async Task HandleTokenResponseAsync(OidcResponseContract response)
    {
        _oidcProvider.IdToken = response.IdToken;
        _oidcProvider.AccessToken = response.AccessToken;
        if (response.RefreshToken == null)
        {
            return;
        }

        _oidcProvider.RefreshToken = response.RefreshToken;
        if (response.IdToken == null)
        {
            Log.Warn("OIDC response didn't contain any IdToken. Make sure the OIDC Provider is properly " +
                     "configured.");
            // Some providers don't give us an IdToken when we exchange an AuthCode
            // for a AccessToken. Users of those OIDC providers won't have their
            // username embedded in the backend Access Token. The backend will
            // need to authenticate and give us another Access Token that does
            // contain the username.
            return;
        }

        // The username from the ID token is stored with the refresh token as one JSON value, keyed
        // by provider name.
        var username = OidcProvider.ParseUserName(response.IdToken);
        var oidcToken = new OidcRefreshToken
        {
            RefreshToken = response.RefreshToken,
            Username = username
        };

        if (_oidcProvider.Name == null)
        {
            Log.Warn("Cannot store OIDC refresh token: provider Name is null.");
            return;
        }

        await _secureStorage.StoreOidcRefreshTokenAsync(_oidcProvider.Name, oidcToken.ToJsonString())
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites the verifier and state, so any authorize URL built earlier no longer matches. The
    /// returned challenge is the base64url form of the SHA-256 hash of the UTF-8 verifier, as the
    /// S256 method requires.
    /// </summary>
    private string CreateCodeChallenge()
    {
        _codeVerifier = Crypto.GenerateAlphaNumericRandomBytes(60);
        _state = Crypto.GenerateAlphaNumericRandomBytes(22);
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(_codeVerifier));
        return Base64UrlEncoder.Encode(hash);
    }

    /// <summary>
    /// A non-2xx reply becomes an OidcException carrying the status and body. Transport failures
    /// become IOErrorMessageException. The first catch prefers the inner exception's message; the
    /// second covers the others and cancellations such as timeouts.
    /// </summary>
    private async Task<HttpResponseMessage> PostFormRequestAsync(string url, Dictionary<string, string> form)
    {
        var data = new FormUrlEncodedContent(form);
        if (!string.IsNullOrEmpty(_browserOrigin))
        {
            data.Headers.Add("Origin", _browserOrigin);
        }

        try
        {
            return await StratusTelemetry.RunHttpClientActivityAsync(
                    "POST",
                    new Uri(url).AbsolutePath,
                    async _ =>
                    {
                        var result = await Client.PostAsync(url, data).ConfigureAwait(false);
                        if (!result.IsSuccessStatusCode)
                        {
                            var responseContent = await result.Content.ReadAsStringAsync().ConfigureAwait(false);
                            throw new OidcException($"OIDC request failed: {result.StatusCode} - {responseContent}.");
                        }

                        return result;
                    }).ConfigureAwait(false);
        }
        catch (HttpRequestException e) when (e.InnerException != null)
        {
            throw new IOErrorMessageException("OIDC request failed: " + e.InnerException.Message);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new IOErrorMessageException("OIDC request failed: " + e.Message);
        }
    }

    /// <summary>
    /// Null scope or client id are sent as empty values. The prompt is built from the two flags:
    /// switchUser alone gives select_account, the refresh-token flag alone gives consent, and both
    /// give "select_account consent". Each value is URL-encoded, and the joined string replaces any
    /// query already on AuthUrl.
    /// </summary>
    private string CreateAuthorizeRequest(string codeChallenge, bool switchUser)
    {
        var urlParams = new Dictionary<string, string>
        {
            { "response_type", "code" },
            { "scope", _oidcProvider.Scope ?? "" },
            { "client_id", _oidcProvider.ClientId ?? "" },
            { "state", _state },
            { "redirect_uri", _redirectUrl },
            { "code_challenge", codeChallenge },
            { "code_challenge_method", "S256" }
        };

        if (switchUser)
        {
            // With GoogleWantsRefreshToken also set, "prompt" is extended below with "consent".
            urlParams.Add("prompt", "select_account");
        }

        // https://developers.google.com/identity/protocols/OpenIDConnect#refresh-tokens
        if (_oidcProvider.GoogleWantsRefreshToken)
        {
            urlParams.Add("access_type", "offline");
            // The indexer is needed because "prompt" may already be present, and Add would throw
            // on a duplicate key.
            urlParams["prompt"] = switchUser ? "select_account consent" : "consent";
        }

        IEnumerable<string> parts = urlParams.Select(e => e.Key + "=" + HttpUtility.UrlEncode(e.Value));
        var uriBuilder = new UriBuilder(_oidcProvider.AuthUrl) { Query = string.Join("&", parts.ToArray()) };
        return uriBuilder.ToString();
    }

    /// <summary>
    /// The refresh_token and client_secret fields are added only when set. A non-success reply
    /// throws inside PostFormRequestAsync, so only success bodies are deserialized.
    /// </summary>
    private async Task<OidcResponseContract> PostBackChannelTokenRefreshAsync()
    {
        Log.Info("Posting token refresh request.");
        var body = new Dictionary<string, string>
        {
            { "grant_type", "refresh_token" },
            { "client_id", _oidcProvider.ClientId ?? "" }
        };
        if (_oidcProvider.RefreshToken != null)
        {
            body.Add("refresh_token", _oidcProvider.RefreshToken);
        }

        if (_oidcProvider.GoogleClientSecret != null)
        {
            body.Add("client_secret", _oidcProvider.GoogleClientSecret);
        }

        var result = await PostFormRequestAsync(_oidcProvider.TokenUrl, body).ConfigureAwait(false);

        return (await result.Content.ReadAsStringAsync().ConfigureAwait(false)).ToObject<OidcResponseContract>();
    }

    /// <summary>
    /// The verifier must be the one whose hash went out in the authorize URL, or the token endpoint
    /// rejects the code.
    /// </summary>
    private async Task<OidcResponseContract> PostBackChannelTokenRequestAsync(string codeVerifier, string code)
    {
        var body = new Dictionary<string, string>
        {
            { "client_id", _oidcProvider.ClientId ?? "" },
            { "grant_type", "authorization_code" },
            { "redirect_uri", _redirectUrl },
            { "code_verifier", codeVerifier },
            { "code", code }
        };
        if (_oidcProvider.GoogleClientSecret != null)
        {
            body.Add("client_secret", _oidcProvider.GoogleClientSecret);
        }

        var result = await PostFormRequestAsync(_oidcProvider.TokenUrl, body);

        return (await result.Content.ReadAsStringAsync()).ToObject<OidcResponseContract>();
    }

    /// <summary>
    /// CreateCodeChallenge must run before OidcService is created, since the service is built with
    /// the fresh _state it expects back.
    /// </summary>
    private async Task ListenTokenAsync(Func<Task> doneAsync, bool switchUser, Guid? liveAppInstance)
    {
        var codeChallenge = CreateCodeChallenge();
        var parentActivity = Activity.Current;
        var url = CreateAuthorizeRequest(codeChallenge, switchUser);
        Log.Info("Starting HTTP Server to receive OAuth request code.");
        _oidcService = new OidcService(AutoAuth, _state);
        // The callback exchanges the code, then clears the service, then calls doneAsync and
        // CleanUp. doneAsync runs even when the response did not parse, so the caller is released
        // either way.
        _oidcService.OnAuthCodeReceivedAsync += async (code) =>
        {
            Log.Info("Received OAuth auth code. Will exchange it for a token.");
            var response = await StratusTelemetry.RunChildActivityAsync(
                    parentActivity,
                    _ => StratusTelemetry.StartActivityWithCurrentMetadata(
                        "evsatix.signin.external_provider.token_exchange",
                        ActivityKind.Internal),
                    () => PostBackChannelTokenRequestAsync(_codeVerifier, code))
                .ConfigureAwait(false);
            if (response == null)
            {
                Log.Warn("OIDC token endpoint returned no parseable response.");
            }
            else
            {
                await HandleTokenResponseAsync(response).ConfigureAwait(false);
            }

            _oidcService = null;
            await doneAsync().ConfigureAwait(false);
            CleanUp();
        };

        await _externalAuthenticationHandler.StartAsync(_oidcService, url, doneAsync, false, _remedy,
                liveAppInstance)
            .ConfigureAwait(false);
    }

    /// <summary>
    ///     Create a new instance of the EnterPasswordExternalAction.
    /// </summary>
    /// <param name="id">The id of the parent action.</param>
    /// <param name="message">Message from the challenge.</param>
    /// <param name="remedyProperties">Initial action a user has to do to fix their
    /// access</param>
    /// <returns></returns>
    public override Task<IUserAction>
        CreateEnterPasswordActionAsync(string id, string message, RemedyProperties remedyProperties, string groupId)
    {
        return Task.FromResult((IUserAction)new EnterPasswordExternalAction(id, Provider.Name, message,
            remedyProperties, groupId));
    }

    public override Task<RenewUserAction> CreateRenewActionAsync()
    {
        return Task.FromResult((RenewUserAction)new RenewOidcTokenAction(Provider.Name));
    }

    /// <summary>
    /// Opens the browser again on the listener already running, with a new verifier and state.
    /// ExpectedState is updated so the listener accepts the new state. If no service is active,
    /// only the URL is opened.
    /// </summary>
    public void Retry(bool switchUser, Guid? liveAppInstance)
    {
        var codeChallenge = CreateCodeChallenge();
        if (_oidcService != null)
        {
            _oidcService.ExpectedState = _state;
        }
        var url = CreateAuthorizeRequest(codeChallenge, switchUser);
        Log.Info("Opening OIDC auth URL on default browser.");
        _externalAuthenticationHandler.OpenBrowserAndNavigate(url, false, _remedy, liveAppInstance);
    }
}
