using Shared.Client;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Resources;
using Shared.Cryptography;
using Tests.App;
using Tests.Support;
using Xunit;

namespace Tests.Session;

/// <summary>
/// The business and session logic as LogicFactory joins them, with a credential profile stored in
/// memory; the test plays the controller over plain HTTP on 127.0.0.1.
/// </summary>
public class SessionLogicTests
{
    /// <summary>
    /// Settings with user approval given and a credential profile for the controller stored.
    /// </summary>
    private static (LogicFactory Logic, string ProfileId) CreateLogic(Uri controllerUrl, MemorySettings settings)
    {
        settings.HasUserApproval = true;
        var storage = new MemorySecureStorage();
        var profileId = storage.StoreProfileWithPinnedCa(controllerUrl);
        var logic = new LogicFactory(new AppConfiguration(settings, storage), new NoDriverCommunicationFactory(), new NullVersionUpdateLogic(), ClientType.Lite);
        return (logic, profileId);
    }

    [Fact]
    public async Task StoredProfileTakesBusinessLogicThroughSetupToAProfileSession()
    {
        var settings = new MemorySettings();
        var (logic, profileId) = CreateLogic(new Uri("http://127.0.0.1:9/"), settings);
        await using var business = logic.CreateBusinessLogic(false);
        _ = Task.Run(business.StartAsync);

        await business.WaitForReady();
        var login = await Wait.ForAsync(() => logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction());

        // Setup selected the stored profile, and only the profile stage runs its session's login.
        Assert.Equal(profileId, settings.Profile);
        Assert.IsType<CredentialsLoginAction>(login);
        Assert.Equal(ConnectionStatus.Idle, logic.StatusProvider.ConnectionStatus);
    }

    [Fact]
    public async Task RejectedCredentialsReturnTheSessionToTheLoginWithTheError()
    {
        using var controller = new LoopbackController(request => request switch
        {
            "GET /identity-providers/local" => (200, """{"name":"local","type":"credentials"}"""),
            _ => (401, """{"message":"bad credentials"}"""),
        });
        var (logic, _) = CreateLogic(controller.Url, new MemorySettings());
        await using var business = logic.CreateBusinessLogic(false);
        _ = Task.Run(business.StartAsync);
        await business.WaitForReady();
        var login = (CredentialsLoginAction)await Wait.ForAsync(() => logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction());

        login.Username = "alice";
        login.Password = new SecureBytes("wrong"u8.ToArray());
        await login.SubmitAsync();
        Assert.True(login.Authenticating);

        await Wait.ForAsync(() => login is { Authenticating: false, ErrorMessage: not null } ? login : null);
        Assert.Contains(controller.Requests, r => r.Line == "POST /authentication/");
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, login.ErrorMessage!.Message);
        Assert.Same(login, logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction());
        Assert.Equal(ConnectionStatus.Idle, logic.StatusProvider.ConnectionStatus);
    }
}
