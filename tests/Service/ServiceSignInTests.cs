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
        public string? PlapUser => null;
        public bool UserPlapSessionIsActive => false;
        public void LoggedInPlapUser(string username, string domain) { }
        public void LoggedOutPlapUser() { }
    }

    private static LoopbackController CreateController() => new(request => request == "GET /identity-providers/local"
        ? (200, """{"name":"local","type":"credentials"}""")
        : (401, """{"message":"bad credentials"}"""));

    private static (LogicFactory Logic, ServiceSettings Settings, AppConfiguration AppConfig) CreateLogic(Uri controllerUrl, ClientType clientType)
    {
        var settings = new ServiceSettings { HasUserApproval = true };
        var storage = new ServiceStorage(settings);
        storage.StoreProfileWithPinnedCa(controllerUrl);
        var appConfig = new AppConfiguration(settings, storage);
        var driver = new PipeClientFactory("evsatixdriver." + Guid.NewGuid(), settings.TimeoutSettings.ConnectionTimeout);
        return (new LogicFactory(appConfig, driver, new NullVersionUpdateLogic(), clientType), settings, appConfig);
    }

    private static (string, string) SentCredentials(LoopbackController controller)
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
    /// The service waits for credentials at the stored profile's sign-in. Taking them, it renews its
    /// configuration from the profile link, and none is configured here: profile links are https
    /// only, and https goes through the native TLS library, whose stand-in has no TLS.
    /// </summary>
    [Fact]
    public async Task PreLogonServiceTakesTheSignInScreensCredentialsOnceInitialized()
    {
        using var controller = CreateController();
        var (logic, settings, _) = CreateLogic(controller.Url, ClientType.Plap);
        var pipe = "evsatix.plap.service." + Guid.NewGuid();
        await using var service = new PlapService(logic.StatusProvider, settings, new TestPipeServerFactory(pipe), logic, new NoLogonSession());
        await service.StartServiceAsync();
        await Wait.ForAsync(() => logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction());
        using var screen = JsonRpcFactory.CreateJsonRpc(new PipeClientFactory(pipe, 5).Create(), "SignInScreen");
        screen.StartListening();

        var renewed = new TaskCompletionSource();
        logic.StatusProvider.SetupLogic.OnInitializeSetupResult += _ => renewed.TrySetResult();

        var user = new { username = "bob", domain = "CORP" };
        var initialize = await screen.InvokeWithParameterObjectAsync<StatusResponseContract>("request-initialize", user);
        var initialized = await screen.InvokeWithParameterObjectAsync<StatusResponseContract>("check-initialize", user);
        var login = await screen.InvokeWithParameterObjectAsync<GenericContract>("request-login", new { username = "bob", domain = "CORP", password = "hunter2" });
        await renewed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var outcome = await screen.InvokeWithParameterObjectAsync<LoginContract>("get-login-status");

        Assert.Equal(("Initialized", "Initialized", true), (initialize.Status, initialized.Status, login.Success));
        Assert.Equal(("bob", "hunter2"), (settings.Credentials?.Username, settings.Credentials?.Password));
        Assert.Equal("Error", outcome.Status);
        Assert.StartsWith("No profiles configured.", outcome.Error);
    }

    /// <summary>
    /// What PlapLoginHandler does with the sign-in screen's credentials, short of renewing the
    /// configuration: it configures them and sends the waiting sign-in back to the login, where the
    /// pre-logon session tries them at once.
    /// </summary>
    [Fact]
    public async Task PreLogonSessionTriesTheHandedOverCredentialsAtOnce()
    {
        using var controller = CreateController();
        var (logic, settings, _) = CreateLogic(controller.Url, ClientType.Plap);
        await using var app = new PlapApp(logic);
        await app.Run();
        var waiting = await Wait.ForAsync(() => logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction());

        await settings.StoreCredentialsAsync(new Credentials("bob", "hunter2"));
        await waiting.SubmitWithLinksAsync(true);

        await Wait.UntilAsync(() => controller.Requests.Any(r => r.Line == "POST /authentication/"));
        Assert.Equal(("bob", "hunter2"), SentCredentials(controller));
    }
}
