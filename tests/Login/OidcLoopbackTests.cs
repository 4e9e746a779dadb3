/*
 * Each test subclasses the handler so that the browser launch only records the URL, then starts
 * the listener with StartAsync and talks to it over HttpClient on the handler's LocalPort. Results
 * arrive through the services' events, which fill a TaskCompletionSource that is awaited with a
 * five-second limit. CleanUp always runs in finally so the listener does not outlive the test. The
 * last test checks the authorize URL that OidcHandler opens when switching user.
 */
using System.Net;
using System.Net.Http;
using System.Web;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Service;
using Tests.App;
using Xunit;

namespace Tests.Login;

/// <summary>
/// The loopback listener started by ExternalAuthenticationHandler takes the OIDC code from the
/// browser redirect only when the state matches, and the SAML response from the posted form; the
/// test plays the browser over loopback.
/// </summary>
public class OidcLoopbackTests
{
    /// <summary>
    /// Overrides the browser launch so that it only stores the URL. No browser opens, and the test
    /// can read what would have been opened.
    /// </summary>
    private sealed class BrowserStandIn : ExternalAuthenticationHandler
    {
        public string? OpenedUrl { get; private set; }

        public override void OpenBrowserAndNavigate(string url, bool saml, bool remedy, Guid? actionLiveAppInstance) => OpenedUrl = url;
    }

    [Fact]
    public async Task RedirectWithExpectedStateDeliversCode()
    {
        // The second argument is the state that a redirect must echo to be accepted.
        var service = new OidcService(false, "state-1");
        var code = new TaskCompletionSource<string>();
        // TrySetResult ignores a second result instead of throwing, so a repeated event cannot
        // fault the handler.
        service.OnAuthCodeReceivedAsync += c =>
        {
            code.TrySetResult(c);
            return Task.CompletedTask;
        };
        var handler = new BrowserStandIn();
        await handler.StartAsync(service, "https://idp.test/authorize", () => Task.CompletedTask, false, false, null);
        try
        {
            Assert.Equal("https://idp.test/authorize", handler.OpenedUrl);
            using var browser = new HttpClient();
            // Closing the connection after each response keeps the two requests below on separate
            // connections to the listener.
            browser.DefaultRequestHeaders.ConnectionClose = true;
            var callback = $"http://127.0.0.1:{ExternalAuthenticationHandler.LocalPort}/oidc";

            // This state differs from the one given to OidcService, so the reply is 400. If its
            // code reached the event, the task would hold "evil" and the later assert would fail.
            var forged = await browser.GetAsync(callback + "?code=evil&state=other");
            Assert.Equal(HttpStatusCode.BadRequest, forged.StatusCode);

            // %2B is URL-decoded by the listener, so the code handed on is "abc+1".
            var redirect = await browser.GetAsync(callback + "?code=abc%2B1&state=state-1");
            Assert.Equal(HttpStatusCode.OK, redirect.StatusCode);
            // WaitAsync bounds the wait, so an event that never comes fails the test instead of
            // hanging it.
            Assert.Equal("abc+1", await code.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            handler.CleanUp();
        }
    }

    [Fact]
    public async Task PostedSamlResponseIsHandedOn()
    {
        var service = new SamlService(true);
        var token = new TaskCompletionSource<string>();
        service.OnSamlTokenReceivedAsync += t =>
        {
            token.TrySetResult(t.SAMLResponse);
            return Task.CompletedTask;
        };
        var handler = new BrowserStandIn();
        await handler.StartAsync(service, "https://controller.test/saml", () => Task.CompletedTask, true, false, null);
        try
        {
            using var browser = new HttpClient();
            // The form encoder escapes '+', '/' and '=', so the exact match below shows that the
            // listener decodes the form body back to the raw value.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "SAMLResponse", "PHNhbWw+a+b/=" } });
            var post = await browser.PostAsync($"http://127.0.0.1:{ExternalAuthenticationHandler.LocalPort}/saml", form);

            Assert.Equal(HttpStatusCode.OK, post.StatusCode);
            // The reply page closes the browser window by script once the response has been taken.
            Assert.Contains("<script>window.close();</script>", await post.Content.ReadAsStringAsync());
            Assert.Equal("PHNhbWw+a+b/=", await token.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            handler.CleanUp();
        }
    }

    /// <summary>
    /// Switching user with a provider that wants a Google refresh token opens the authorize URL
    /// asking for both account selection and consent, with offline access.
    /// </summary>
    [Fact]
    public async Task SwitchUserWithGoogleRefreshTokenAsksForAccountAndConsent()
    {
        var provider = new OidcProvider("google", "https://idp.test/authorize", "https://idp.test/token", "client", "openid email", null, true);
        var browser = new BrowserStandIn();
        var handler = new OidcHandler(provider, browser, new MemorySecureStorage(), new MemorySettings(), false, false, "");
        try
        {
            // The call returns false; the test only checks the URL that the override recorded.
            Assert.False(await handler.RenewTokenAsync(() => Task.CompletedTask, switchUser: true));
            // The prompt and access_type values are read from the query of the URL that would have
            // gone to the browser.
            var query = HttpUtility.ParseQueryString(new Uri(browser.OpenedUrl!).Query);
            Assert.Equal("select_account consent", query["prompt"]);
            Assert.Equal("offline", query["access_type"]);
        }
        finally
        {
            handler.CleanUp();
        }
    }
}
