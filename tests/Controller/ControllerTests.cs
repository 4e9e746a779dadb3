/*
 * Parses profile links and entitlement tokens with the client's own classes, and uses a
 * LoopbackController to check how a controller fetcher handles error answers, reconnects and
 * refused connects. Each loopback answer is a status code paired with a JSON body, produced per
 * request by the delegate passed in.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Client;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Http.Exceptions;
using Shared.Utility;
using Shared.Utility.Json;
using Tests.Support;
using Xunit;

namespace Tests.Controller;

/// <summary>
/// Profile links, controller tokens and the controller's error answers, read by the project's own
/// classes; the controller is played by the test over loopback.
/// </summary>
public class ControllerTests
{
    /// <summary>
    /// Base64url of the UTF-8 JSON, the form links and JWT parts use.
    /// </summary>
    private static string Base64Url(string json) => Base64UrlEncoder.Encode(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// A custom-scheme link with a mixed-case host and an https link must give the same controller
    /// URL: https, lowercase host, port kept, config segment dropped.
    /// </summary>
    [Theory]
    [InlineData("evsatix://Ctl.Example.com:8443/")]
    [InlineData("https://ctl.example.com:8443/")]
    public void ProfileLinkGivesControllerUrlWithSpa(string prefix)
    {
        var config = Base64Url("""{"caFingerprint":"ab12","identityProviderName":"local","profileName":"Work","spa":{"name":"k1","key":"secret"}}""");

        var url = UrlFormatter.ValidateControllerUrl(prefix + config, null, out var urlConfig);
        var controllerUrl = new ControllerUrl(url!, urlConfig.Spa);

        Assert.Equal("https://ctl.example.com:8443/", controllerUrl.Url.ToString());
        Assert.Equal("local", urlConfig.IdentityProviderName);
        Assert.Equal("k1", controllerUrl.Spa!.Name);
        // The link names no SPA mode, so "udp-tcp" comes from ToSpaConfig.
        Assert.Equal("udp-tcp", controllerUrl.Spa.ToSpaConfig().Mode);
    }

    [Fact]
    public void EntitlementTokenGivesSitesGatewaysAndApps()
    {
        var payload = """
            {"tokenId":"t1","expires":"2030-01-01T00:00:00Z","allocatedIp":{"v4":"10.0.0.5"},
             "entitlements":[{"name":"wiki","actions":[{"action":"allow","hosts":["10.1.0.0/16"],"ports":["443"]}],
                              "appShortcut":{"name":"Wiki","url":"https://wiki.corp","colorCode":3}}]}
            """;
        // The signature part is the literal "sig", so the parse succeeds without any valid
        // signature.
        var jwt = $"{Base64Url("""{"alg":"RS256"}""")}.{Base64Url(payload)}.sig";
        // In a $$ raw string, {{jwt}} is interpolated while single braces stay literal JSON.
        var reply = Serializer.ToObject<AuthorizationResponseContract>($$"""
            {"sites":[{"id":"s1","name":"Corp","vpnProtocol":"DTLS","entitlementToken":"{{jwt}}",
                       "gateways":[{"name":"gw1","host":"gw1.corp","weight":5}],"routing":{"routes":["10.1.0.0/16"]} } ] }
            """);

        var data = TokenParser.ParseAuthorizationData(reply);

        var token = Assert.Single(data.Tokens);
        Assert.Equal("Corp", token.SiteInfo.Name);
        Assert.Equal("10.0.0.5", token.TokenInfo.AllocatedIpv4);
        var gateway = Assert.Single(token.SiteInfo.Gateways);
        Assert.Equal(("gw1.corp", 5), (gateway.Host, gateway.Weight));
        // The site has one entitlement, "wiki", with one app shortcut.
        var app = Assert.Single(Assert.Single(data.SiteEntitlements).Entitlements.Single().AppShortcuts);
        Assert.Equal(("Wiki", "https://wiki.corp"), (app.Name, app.Url));
    }

    [Fact]
    public async Task ControllerErrorAnswersBecomeTheLoginExceptions()
    {
        // Answers are given in order, one per request; a fourth request would make Dequeue throw.
        var answers = new Queue<(int, string)>([
            (401, """{"message":"bad credentials"}"""),
            (406, """{"minSupportedVersion":2,"maxSupportedVersion":3}"""),
            (412, """{"otpRequired":true,"otpMessage":"Enter code","username":"ann"}"""),
        ]);
        using var controller = new LoopbackController(_ => answers.Dequeue());

        // The fetcher is created with API version 4, a 5000 timeout and null for two arguments
        // these calls do not need.
        using var fetcher = new ControllerFetcherFactory()
            .CreateControllerFetcher(4, new ControllerUrl(controller.Url, null), null!, null!, 5000);
        await fetcher.ConnectAsync();

        await Assert.ThrowsAsync<HttpUnauthorizedException>(() => fetcher.GetCaCertificateAsync());
        // A 406 answer becomes a version-incompatible exception that carries the controller's
        // maxSupportedVersion (3).
        var incompatible = await Assert.ThrowsAsync<ControllerApiVersionIncompatibleException>(() => fetcher.GetCaCertificateAsync());
        Assert.Equal(3, incompatible.MaxVersion);
        var onBoarding = await Assert.ThrowsAsync<HttpPreconditionFailedException>(() => fetcher.GetCaCertificateAsync());
        // The 412 body is kept raw on the exception, and its on-boarding fields are parsed from it
        // here.
        var error = Serializer.ToObject<OnBoardingRestErrorContract>(onBoarding.Body);
        Assert.True(error.OtpRequired);
        Assert.Equal(("Enter code", "ann"), (error.OtpMessage, error.Username));
        // The first request is the CA fetch on this path.
        Assert.Equal("GET /certificate-authority/ca/", controller.Requests[0].Line);
    }

    /// <summary>
    /// A controller that closes the connection after each answer is reconnected to on every
    /// following request, so each request still gets its answer.
    /// </summary>
    [Fact]
    public async Task EachRequestReconnectsAfterTheControllerClosedTheConnection()
    {
        // The connection is closed after every answer, so each request must open a new one.
        using var controller = new LoopbackController(_ => (200, """{"certificate":"ca1"}"""), closeAfterAnswer: true);
        using var fetcher = new ControllerFetcherFactory()
            .CreateControllerFetcher(4, new ControllerUrl(controller.Url, null), null!, null!, 5000);
        await fetcher.ConnectAsync();

        for (var i = 0; i < 3; i++)
            Assert.Equal("ca1", await Task.Run(fetcher.GetCaCertificateAsync).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// Connecting to a controller port where nothing listens fails the connect with an IOException.
    /// </summary>
    [Fact]
    public async Task RefusedConnectToTheControllerFailsTheConnect()
    {
        // Port 0 takes a free port. The listener is stopped right away so that nothing listens on
        // it when the fetcher connects.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        listener.Stop();

        using var fetcher = new ControllerFetcherFactory().CreateControllerFetcher(4, new ControllerUrl(url, null), null!, null!, 5000);

        // The refused connect must surface as an IOException within 10 seconds.
        await Assert.ThrowsAsync<IOException>(() => fetcher.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
