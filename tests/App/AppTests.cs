using System.Text;
using System.Text.Json;
using Nerdbank.Streams;
using Shared.Base.Stream;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Factory;
using Shared.Utility;
using Xunit;

namespace Tests.App;

public class AppTests
{
    internal static LogicFactory CreateLogic(MemorySettings settings, ClientType clientType) =>
        new(new AppConfiguration(settings, new MemorySecureStorage()), new NoDriverCommunicationFactory(), new NullVersionUpdateLogic(), clientType);

    /// <summary>
    /// The caller's side: newline-delimited JSON-RPC 2.0 written and read as text.
    /// </summary>
    private sealed class LineClient(Stream stream)
    {
        private readonly StreamReader _reader = new(stream, Encoding.UTF8);
        private readonly List<JsonElement> _received = new();
        private int _id;

        public async Task<JsonElement> CallAsync(string method, object parameters)
        {
            var id = ++_id;
            var request = JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }) + "\n";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(request));
            await stream.FlushAsync();
            while (true)
            {
                var message = await ReadAsync();
                if (message.TryGetProperty("id", out var responseId) && responseId.GetInt32() == id)
                {
                    return message;
                }

                _received.Add(message);
            }
        }

        public async Task<JsonElement> WaitForNotificationAsync(string method)
        {
            while (true)
            {
                var message = _received.Count > 0 ? _received[0] : await ReadAsync();
                _received.Remove(message);
                if (message.TryGetProperty("method", out var name) && name.GetString() == method)
                {
                    return message;
                }
            }
        }

        private async Task<JsonElement> ReadAsync()
        {
            var line = await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)) ?? throw new IOException("Connection closed.");
            return JsonDocument.Parse(line).RootElement;
        }
    }

    [Fact]
    public async Task UiServiceValidatesLinksAndPushesModelAfterReady()
    {
        var (serverEnd, clientEnd) = FullDuplexStream.CreatePair();
        var logic = CreateLogic(new MemorySettings(), ClientType.Lite);
        var liveApps = new LiveAppHandler(logic.EmpowerLiveAppFactory, false, () => { });
        using var liveApp = liveApps.CreateLiveApp(new TextLineStreamToMessageCommunication(new StreamCommunication(serverEnd)));
        var client = new LineClient(clientEnd);

        var config = Base64UrlEncoder.Encode(JsonSerializer.SerializeToUtf8Bytes(new { caFingerprint = "AB12CD", identityProviderName = "local" }));
        var good = await client.CallAsync("validateUrl", new[] { $"https://controller.example.test/{config}" });
        Assert.True(good.GetProperty("result").GetBoolean());

        var bad = await client.CallAsync("validateUrl", new[] { "https://controller.example.test" });
        Assert.True(bad.TryGetProperty("error", out _));
        Assert.False(bad.TryGetProperty("result", out _));

        await client.CallAsync("ready", new object[] { false });
        var model = await client.WaitForNotificationAsync("setModel");
        Assert.Equal("setup", model.GetProperty("params").GetProperty("view").GetString());
    }
}
