using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Factory;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Configurator.Contracts;
using Shared.Utility;
using Stratus.WindowsClient.Configurator;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Tests.App;
using Tests.Support;
using Xunit;

namespace Tests.Service;

/// <summary>
/// The headless and pre-logon services as HeadlessApplication and PlapApplication join them, with
/// in-memory doubles for the registry and the credential store, the real PipeServer on a pipe of
/// the test's own and a VPN driver pipe that nobody serves; the loopback controller rejects every
/// sign-in.
/// </summary>
public class ServiceSignInTests
{
    /// <summary>
    /// The settings of a service, as ServiceSettingsManager keeps them: the configured credentials
    /// are the ones its secure storage hands to the sign-in.
    /// </summary>
    private sealed class ServiceSettings : MemorySettings, ISettingsManager
    {
        public bool IsService => true;
    }

    private sealed class ServiceStorage(MemorySettings settings) : MemorySecureStorage, ISecureStorage
    {
        public new Task<Credentials?> FetchCredentialsAsync(string? profileId) =>
            Task.FromResult(settings.Credentials is { } stored ? new Credentials(stored.Username, stored.Password) : null);
    }

    /// <summary>
    /// Stand-in for the Windows logon sessions that UserLoginContextHandler follows: nobody has
    /// logged on to Windows yet.
    /// </summary>
    private sealed class NoLogonSession : IPlapSessionConsumer
    {
        public string PlapUser => null!;
        public bool UserPlapSessionIsActive => false;
        public void LoggedInPlapUser(string username, string domain) { }
        public void LoggedOutPlapUser() { }
    }

    /// <summary>
    /// Given a CA and a server certificate it issued, the controller speaks https and hands out the CA.
    /// </summary>
    internal static LoopbackController CreateController(X509Certificate2? ca = null, X509Certificate2? serverCertificate = null) => new(request => request switch
    {
        "GET /identity-providers/local" => (200, """{"name":"local","type":"credentials"}"""),
        "GET /certificate-authority/ca/" when ca != null => (200, JsonSerializer.Serialize(new { certificate = Convert.ToBase64String(ca.RawData) })),
        _ => (401, """{"message":"bad credentials"}"""),
    }, serverCertificate);

    /// <summary>
    /// A controller CA and the certificate it issues to the controller at 127.0.0.1.
    /// </summary>
    private static (X509Certificate2 Ca, X509Certificate2 Server) CreateCertificates()
    {
        using var caKey = ECDsa.Create();
        var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddDays(1));
        using var serverKey = ECDsa.Create();
        var serverRequest = new CertificateRequest("CN=127.0.0.1", serverKey, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        serverRequest.CertificateExtensions.Add(names.Build());
        using var server = serverRequest.Create(ca, DateTimeOffset.Now.AddHours(-1), ca.NotAfter, [1, 2, 3, 4]);
        return (ca, server.CopyWithPrivateKey(serverKey));
    }

    private static (LogicFactory Logic, ServiceSettings Settings, AppConfiguration AppConfig) CreateLogic(Uri? storedProfileUrl, ClientType clientType)
    {
        var settings = new ServiceSettings { HasUserApproval = true };
        var storage = new ServiceStorage(settings);
        if (storedProfileUrl != null)
            storage.StoreProfileWithPinnedCa(storedProfileUrl);
        var appConfig = new AppConfiguration(settings, storage);
        var driver = new PipeClientFactory("evsatixdriver." + Guid.NewGuid(), settings.TimeoutSettings.ConnectionTimeout);
        return (new LogicFactory(appConfig, driver, new NullVersionUpdateLogic(), clientType), settings, appConfig);
    }

    internal static (string, string) SentCredentials(LoopbackController controller)
    {
        var body = JsonDocument.Parse(Assert.Single(controller.Requests, r => r.Line == "POST /authentication/").Body).RootElement;
        return (body.GetProperty("username").GetString()!, body.GetProperty("password").GetString()!);
    }

    [Fact]
    public async Task HeadlessServiceSignsInWithTheConfiguredCredentialsAndReportsTheRejection()
    {
        using var controller = CreateController();
        var (logic, settings, appConfig) = CreateLogic(controller.Url, ClientType.Service);
        await settings.StoreCredentialsAsync(new Credentials("alice", "secret"));
        var pipe = "evsatix.headless.service." + Guid.NewGuid();
        await using var service = new ServiceApp(logic.StatusProvider, new TestPipeServerFactory(pipe), settings, appConfig.PlatformTools, logic);
        await service.StartServiceAsync();

        await Wait.UntilAsync(() => logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction() is { Authenticating: false, ErrorMessage: not null });
        var status = await new ServiceContext(new PipeClientFactory(pipe, 5)).GetStatusAsync();

        Assert.Equal(("alice", "secret"), SentCredentials(controller));
        Assert.Equal([new AuthenticationDisplayMessages().AuthenticationFailed], status.Errors);
    }

    /// <summary>
    /// The service makes its profile from the configured profile link over https: it fetches the CA
    /// unchecked, pins it by the link's fingerprint and checks the controller against it. Taking the
    /// sign-in screen's credentials, it renews the profile from the link with the stored CA and signs
    /// in with them.
    /// </summary>
    [Fact]
    public async Task PreLogonServiceTakesTheSignInScreensCredentialsOnceInitialized()
    {
        var (ca, serverCertificate) = CreateCertificates();
        using var controller = CreateController(ca, serverCertificate);
        var (logic, settings, _) = CreateLogic(null, ClientType.Plap);
        var config = JsonSerializer.SerializeToUtf8Bytes(new { caFingerprint = Convert.ToHexStringLower(SHA256.HashData(ca.RawData)), identityProviderName = "local" });
        settings.ControllerUrl = new Uri(controller.Url + Base64UrlEncoder.Encode(config));
        var pipe = "evsatix.plap.service." + Guid.NewGuid();
        await using var service = new PlapService(logic.StatusProvider, settings, new TestPipeServerFactory(pipe), logic, new NoLogonSession());
        await service.StartServiceAsync();
        await Wait.ForAsync(() => logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction());
        using var screen = JsonRpcFactory.CreateJsonRpc(new PipeClientFactory(pipe, 5).Create(), "SignInScreen");
        screen.StartListening();

        var user = new { username = "bob", domain = "CORP" };
        var initialize = await screen.InvokeWithParameterObjectAsync<StatusResponseContract>("request-initialize", user);
        var initialized = await screen.InvokeWithParameterObjectAsync<StatusResponseContract>("check-initialize", user);
        var waiting = await screen.InvokeWithParameterObjectAsync<LoginContract>("get-login-status");
        var login = await screen.InvokeWithParameterObjectAsync<GenericContract>("request-login", new { username = "bob", domain = "CORP", password = "hunter2" });
        await Wait.UntilAsync(() => logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction() is { Authenticating: false, ErrorMessage: not null });
        var outcome = await screen.InvokeWithParameterObjectAsync<LoginContract>("get-login-status");

        Assert.Equal(("Initialized", "Initialized", true), (initialize.Status, initialized.Status, login.Success));
        Assert.Equal(("Waiting", null), (waiting.Status, waiting.Error));
        Assert.Equal(("bob", "hunter2"), SentCredentials(controller));
        Assert.Equal(("Error", new AuthenticationDisplayMessages().AuthenticationFailed + "."), (outcome.Status, outcome.Error));
    }
}
