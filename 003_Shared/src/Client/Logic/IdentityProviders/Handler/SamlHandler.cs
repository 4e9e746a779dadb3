/*
 * Renews a SAML identity provider's token by sending the user to the provider's redirect URL in a
 * browser and waiting for the response. RenewTokenAsync rejects anything that is not a
 * SamlProvider with an absolute http or https redirect URL, and calls doneAsync at once in that
 * case. Otherwise it starts a SamlService through the external authentication handler. When the
 * service raises its token event, the SAMLResponse is stored on the provider, doneAsync runs, and
 * the handler is cleaned up. Retry reopens the browser with the same URL and does not call
 * doneAsync.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Service;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class SamlHandler : ProviderHandler, Interfaces.IAutoAuth
    {
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private readonly bool _remedy;

        /// <summary>
        /// autoAuth is exposed as AutoAuth and passed to each SamlService created; remedy is
        /// forwarded to every StartAsync and browser call.
        /// </summary>
        public SamlHandler(SamlProvider provider, ExternalAuthenticationHandler externalAuthenticationHandler, bool autoAuth, bool remedy) : base(provider)
        {
            _externalAuthenticationHandler = externalAuthenticationHandler;
            _remedy = remedy;
            AutoAuth = autoAuth;
        }

        public bool AutoAuth { get; }

        public override void CleanUp()
        {
            _externalAuthenticationHandler.CleanUp();
        }

        public override async Task<bool> RenewTokenAsync(Func<Task> doneAsync, Guid? liveAppInstance, bool switchUser = false, bool autoLoginOngoing = false)
        {
            // A provider of any other type gives null here; doneAsync still runs before the method
            // returns false.
            var samlProvider = Provider as SamlProvider;
            if (samlProvider == null)
            {
                await doneAsync().ConfigureAwait(false);
                return false;
            }

            var redirectUrl = samlProvider.RedirectUrl;
            if (!Uri.TryCreate(redirectUrl, UriKind.Absolute, out var redirectUri) || (redirectUri.Scheme != Uri.UriSchemeHttp && redirectUri.Scheme != Uri.UriSchemeHttps))
            {
                Debug.Log.Error("SAML provider has redirected to a non-http string. Cancelling. Url: " + (redirectUrl ?? "null"));
                await doneAsync().ConfigureAwait(false);
                return false;
            }

            // Returns false even after a successful start; the new token arrives later through the
            // SamlService event, not through this return value.
            await ListenTokenAsync(samlProvider, redirectUrl, doneAsync, liveAppInstance).ConfigureAwait(false);
            return false;
        }

        private async Task ListenTokenAsync(SamlProvider provider, string redirectUrl, Func<Task> doneAsync, Guid? liveAppInstance)
        {
            Debug.Log.Info("Starting HTTP Server to receive SAML token.");
            var samlService = new SamlService(AutoAuth);
            // The token is stored before doneAsync runs so that the completion callback can read
            // it, and CleanUp comes only after that.
            samlService.OnSamlTokenReceivedAsync += (async token =>
            {
                Debug.Log.Info("Received SAML token. Will send it to controller.");
                provider.Token = token.SAMLResponse;
                await doneAsync().ConfigureAwait(false);
                CleanUp();
            });

            // The same doneAsync is passed to StartAsync as well as being captured by the token
            // handler above.
            await _externalAuthenticationHandler.StartAsync(samlService, redirectUrl, doneAsync, true, _remedy, liveAppInstance).ConfigureAwait(false);
        }

        public override Task<IUserAction> CreateEnterPasswordActionAsync(string id, string message, RemedyProperties remedyProperties, string groupId)
        {
            return Task.FromResult((IUserAction)new EnterPasswordExternalAction(id, Provider.Name, message, remedyProperties, groupId));
        }

        public override Task<RenewUserAction> CreateRenewActionAsync()
        {
            return Task.FromResult((RenewUserAction)new RenewSamlTokenAction(Provider.Name));
        }

        /// <summary>
        /// Re-opens the browser with the stored SAML redirect URL.
        /// Does not invoke the outer doneAsync callback.
        /// </summary>
        public void Retry(SamlProvider provider, Guid? liveAppInstance)
        {
            var redirectUrl = provider.RedirectUrl;
            // Uses the same check as RenewTokenAsync, but a failure here only logs and returns,
            // with no callback.
            if (!Uri.TryCreate(redirectUrl, UriKind.Absolute, out var redirectUri) || (redirectUri.Scheme != Uri.UriSchemeHttp && redirectUri.Scheme != Uri.UriSchemeHttps))
            {
                Debug.Log.Error("Cannot retry SAML: provider RedirectUrl is not an absolute http or https URL. Url: " + (redirectUrl ?? "null"));
                return;
            }
            Debug.Log.Info("Opening SAML auth URL on default browser.");
            _externalAuthenticationHandler.OpenBrowserAndNavigate(redirectUrl, true, _remedy, liveAppInstance);
        }
    }
}
