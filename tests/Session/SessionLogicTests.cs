using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Tests.App;
using Xunit;

namespace Tests.Session;

/// <summary>
/// The business and session logic as LogicFactory joins them, with a credential profile stored in
/// memory; the test plays the controller over plain HTTP on 127.0.0.1.
/// </summary>
public class SessionLogicTests
{
    /// <summary>
    /// A minimal HTTP/1.1 controller: answers each request with what <paramref name="answer"/>
    /// computes from its method and path, on kept-alive connections, and records the requests.
    /// </summary>
    private sealed class Controller : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly Func<string, (int Status, string Body)> _answer;
        public readonly List<string> Requests = [];

        public Controller(Func<string, (int, string)> answer)
        {
            _answer = answer;
            _listener.Start();
            _ = AcceptAsync();
        }

        public Uri Url => new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");

        private async Task AcceptAsync()
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            var received = new List<byte>();
            var chunk = new byte[4096];
            while (true)
            {
                int headEnd, size = int.MaxValue;
                string[] head = [];
                while (received.Count < size)
                {
                    var count = await stream.ReadAsync(chunk);
                    if (count == 0)
                        return;
                    received.AddRange(chunk[..count]);
                    if ((headEnd = Encoding.ASCII.GetString(received.ToArray()).IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
                        continue;
                    head = Encoding.ASCII.GetString(received.ToArray(), 0, headEnd).Split("\r\n");
                    size = headEnd + 4 + head.Where(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        .Select(h => int.Parse(h[15..])).FirstOrDefault();
                }

                received.RemoveRange(0, size);

                var request = string.Join(' ', head[0].Split(' ')[..2]);
                lock (Requests) Requests.Add(request);
                var (status, body) = _answer(request);
                var bytes = Encoding.UTF8.GetBytes(body);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\n\r\n"));
                await stream.WriteAsync(bytes);
            }
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// Settings with user approval given and a credential profile for the controller in secure
    /// storage, its CA already pinned so that no certificate is fetched; returns the profile's id.
    /// </summary>
    private static (LogicFactory Logic, string ProfileId) CreateLogic(Uri controllerUrl, MemorySettings settings)
    {
        settings.HasUserApproval = true;
        var storage = new MemorySecureStorage();
        var profile = new Profile("test", new ControllerUrl(controllerUrl, null), null!, new CredentialProvider("local", false, new Credentials()));
        storage.StoreProfileAsync(profile.ExtractedId, profile.ToJsonString());
        using var caKey = ECDsa.Create();
        var ca = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        storage.StoreCaCertificateAsync(controllerUrl.Host, Convert.ToBase64String(ca.RawData));
        var logic = new LogicFactory(new AppConfiguration(settings, storage), new NoDriverCommunicationFactory(), new NullVersionUpdateLogic(), ClientType.Lite);
        return (logic, profile.ExtractedId);
    }

    private static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } value)
                return value;
            await Task.Delay(20);
        }

        throw new TimeoutException();
    }

    [Fact]
    public async Task StoredProfileTakesBusinessLogicThroughSetupToAProfileSession()
    {
        var settings = new MemorySettings();
        var (logic, profileId) = CreateLogic(new Uri("http://127.0.0.1:9/"), settings);
        await using var business = logic.CreateBusinessLogic(false);
        _ = Task.Run(business.StartAsync);

        await business.WaitForReady();
        var login = await WaitForAsync(() => logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction());

        // Setup selected the stored profile, and only the profile stage runs its session's login.
        Assert.Equal(profileId, settings.Profile);
        Assert.IsType<CredentialsLoginAction>(login);
        Assert.Equal(ConnectionStatus.Idle, logic.StatusProvider.ConnectionStatus);
    }

    [Fact]
    public async Task RejectedCredentialsReturnTheSessionToTheLoginWithTheError()
    {
        using var controller = new Controller(request => request switch
        {
            "GET /identity-providers/local" => (200, """{"name":"local","type":"credentials"}"""),
            _ => (401, """{"message":"bad credentials"}"""),
        });
        var (logic, _) = CreateLogic(controller.Url, new MemorySettings());
        await using var business = logic.CreateBusinessLogic(false);
        _ = Task.Run(business.StartAsync);
        await business.WaitForReady();
        var login = (CredentialsLoginAction)await WaitForAsync(() => logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction());

        login.Username = "alice";
        login.Password = new SecureBytes("wrong"u8.ToArray());
        await login.SubmitAsync();
        Assert.True(login.Authenticating);

        await WaitForAsync(() => login is { Authenticating: false, ErrorMessage: not null } ? login : null);
        Assert.Contains("POST /authentication/", controller.Requests);
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, login.ErrorMessage!.Message);
        Assert.Same(login, logic.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction());
        Assert.Equal(ConnectionStatus.Idle, logic.StatusProvider.ConnectionStatus);
    }
}
