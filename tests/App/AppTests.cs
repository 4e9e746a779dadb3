/*
 * Tests drive the client's UI service through a LiveAppHandler over an in-memory full-duplex
 * stream pair, with LineClient playing the UI: it writes newline-delimited JSON-RPC requests,
 * matches responses by id and keeps other messages for later notification waits. The tests check
 * profile-link validation and the setModel push after "ready", that a long multi-byte method name
 * comes back intact in an error, and that a password sealed under an ECDH-exchanged key reaches a
 * loopback controller and its rejection shows in the login view. The last test checks that
 * reloading web profiles cancels queued setup work.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Nerdbank.Streams;
using Shared.Base.Stream;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Factory;
using Shared.Client.Resources;
using Shared.Utility;
using Tests.Service;
using Xunit;

namespace Tests.App;

public class AppTests
{
    /// <summary>
    /// Builds the logic over in-memory settings and secure storage, using a fresh
    /// MemorySecureStorage when none is passed. The driver factory throws if a VPN session is ever
    /// started, and update logic is a no-op.
    /// </summary>
    internal static LogicFactory CreateLogic(MemorySettings settings, ClientType clientType, MemorySecureStorage? storage = null) =>
        new(new AppConfiguration(settings, storage ?? new MemorySecureStorage()), new NoDriverCommunicationFactory(), new NullVersionUpdateLogic(), clientType);

    /// <summary>
    /// The caller's side: newline-delimited JSON-RPC 2.0 written and read as text, with non-ASCII
    /// text sent as UTF-8 unescaped, as a browser's JSON.stringify does.
    /// </summary>
    private sealed class LineClient(Stream stream)
    {
        /// <summary>
        /// One reader lives as long as the client, so text it buffered past a newline stays
        /// available to the next ReadAsync.
        /// </summary>
        private readonly StreamReader _reader = new(stream, Encoding.UTF8);
        /// <summary>
        /// Messages that arrived while CallAsync waited for another id are kept here in arrival
        /// order for WaitForNotificationAsync.
        /// </summary>
        private readonly List<JsonElement> _received = new();
        /// <summary>
        /// Ids start at 1 and grow by one per call, so each response can be paired with its own
        /// request.
        /// </summary>
        private int _id;

        public async Task<JsonElement> CallAsync(string method, object parameters)
        {
            var id = ++_id;
            var request = JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters },
                new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(request));
            await stream.FlushAsync();
            while (true)
            {
                var message = await ReadAsync();
                // Only the response with this call's id ends the loop; a notification, or a
                // response to another id, is set aside rather than dropped.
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
                // Set-aside messages are examined first, oldest first, and only when none remain
                // is a new line read.
                var message = _received.Count > 0 ? _received[0] : await ReadAsync();
                // A message that is not the wanted notification is removed here and discarded, so
                // a later wait can no longer see it.
                _received.Remove(message);
                if (message.TryGetProperty("method", out var name) && name.GetString() == method)
                {
                    return message;
                }
            }
        }

        private async Task<JsonElement> ReadAsync()
        {
            // A null line (end of stream) becomes an IOException. The 10-second WaitAsync throws
            // TimeoutException instead of letting a silent server hang the test.
            var line = await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)) ?? throw new IOException("Connection closed.");
            return JsonDocument.Parse(line).RootElement;
        }
    }

    [Fact]
    public async Task UiServiceValidatesLinksAndPushesModelAfterReady()
    {
        // serverEnd is served by the live app; clientEnd is what the LineClient writes to and
        // reads from.
        var (serverEnd, clientEnd) = FullDuplexStream.CreatePair();
        var logic = CreateLogic(new MemorySettings(), ClientType.Lite);
        var liveApps = new LiveAppHandler(logic.EmpowerLiveAppFactory, false, () => { });
        using var liveApp = liveApps.CreateLiveApp(new TextLineStreamToMessageCommunication(new StreamCommunication(serverEnd)));
        var client = new LineClient(clientEnd);

        // The profile link carries its configuration as one base64url path segment of JSON. The
        // bad link below has no such segment.
        var config = Base64UrlEncoder.Encode(JsonSerializer.SerializeToUtf8Bytes(new { caFingerprint = "AB12CD", identityProviderName = "local" }));
        var good = await client.CallAsync("validateUrl", new[] { $"https://controller.example.test/{config}" });
        Assert.True(good.GetProperty("result").GetBoolean());

        var bad = await client.CallAsync("validateUrl", new[] { "https://controller.example.test" });
        // A failed validation comes back as a JSON-RPC error with code -10 and no "result" member
        // at all.
        Assert.Equal(-10, bad.GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal("The profile link could not be validated.", bad.GetProperty("error").GetProperty("message").GetString());
        Assert.False(bad.TryGetProperty("result", out _));

        await client.CallAsync("ready", new object[] { false });
        // With empty settings and storage, the first model pushed after "ready" shows the "setup"
        // view.
        var model = await client.WaitForNotificationAsync("setModel");
        Assert.Equal("setup", model.GetProperty("params").GetProperty("view").GetString());
    }

    /// <summary>
    /// The UI service reads a call longer than its read buffers with its multi-byte text intact: an
    /// unknown method is named back exactly in the error.
    /// </summary>
    [Fact]
    public async Task LongNonAsciiCallIsReadIntact()
    {
        var (serverEnd, clientEnd) = FullDuplexStream.CreatePair();
        var liveApps = new LiveAppHandler(CreateLogic(new MemorySettings(), ClientType.Lite).EmpowerLiveAppFactory, false, () => { });
        using var liveApp = liveApps.CreateLiveApp(new TextLineStreamToMessageCommunication(new StreamCommunication(serverEnd)));
        // Each '€' is 3 bytes in UTF-8, so the request is over 15,000 bytes. StreamCommunication
        // hands it on in reads of at most 4096 bytes, and those boundaries can fall inside a
        // character.
        var name = "grüße" + new string('€', 5000);

        var reply = await new LineClient(clientEnd).CallAsync(name, Array.Empty<object>());

        Assert.Contains($"'{name}'", reply.GetProperty("error").GetProperty("message").GetString());
    }

    /// <summary>
    /// AES-GCM as the UI seals a value: nonce | ciphertext | tag, base64.
    /// </summary>
    private static string Seal(byte[] plain, byte[] key)
    {
        // Output is the 12-byte nonce, then ciphertext of the same length as the input, then the
        // 16-byte tag. A 32-byte key therefore seals to 60 bytes before base64.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, cipher, tag);
        return Convert.ToBase64String([.. nonce, .. cipher, .. tag]);
    }

    [Fact]
    public async Task UiSignsInWithThePasswordSealedUnderTheExchangedKeyAndGetsTheRejection()
    {
        // The controller and SentCredentials come from ServiceSignInTests. The profile stored for
        // it has its CA pinned, so sign-in goes straight to the credentials step.
        using var controller = ServiceSignInTests.CreateController();
        var storage = new MemorySecureStorage();
        storage.StoreProfileWithPinnedCa(controller.Url);
        var logic = CreateLogic(new MemorySettings { HasUserApproval = true }, ClientType.Lite, storage);
        await using var business = logic.CreateBusinessLogic();
        // Business logic runs in the background and is not awaited; it is disposed when the test
        // ends.
        _ = Task.Run(business.StartAsync);
        var (serverEnd, clientEnd) = FullDuplexStream.CreatePair();
        var liveApps = new LiveAppHandler(logic.EmpowerLiveAppFactory, false, () => { });
        using var liveApp = liveApps.CreateLiveApp(new TextLineStreamToMessageCommunication(new StreamCommunication(serverEnd)));
        var client = new LineClient(clientEnd);
        // Skips setModel notifications until viewData is an object holding a loginView that the
        // predicate accepts, and returns that view.
        async Task<JsonElement> LoginViewAsync(Func<JsonElement, bool> match)
        {
            while (true)
            {
                var data = (await client.WaitForNotificationAsync("setModel")).GetProperty("params").GetProperty("viewData");
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("loginView", out var view) && match(view))
                    return view;
            }
        }

        await client.CallAsync("ready", new object[] { false });
        await LoginViewAsync(view => view.GetProperty("type").GetString() == "credentials");

        // The UI's half of the exchange: its P-256 point, then its key sealed under SHA-256 of the shared secret.
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var point = ecdh.ExportParameters(false).Q;
        // The point is sent in uncompressed SEC1 form: 0x04, then the 32-byte X and 32-byte Y, 65
        // bytes in all.
        var reply = await client.CallAsync("startKeyExchange", new[] { Convert.ToBase64String([0x04, .. point.X!, .. point.Y!]) });
        var server = Convert.FromBase64String(reply.GetProperty("result").GetString()!);
        // The server's point is read the same way: byte 0 is the 0x04 prefix, bytes 1–32 are X and
        // bytes 33–64 are Y.
        using var serverKey = ECDiffieHellman.Create(new ECParameters
            { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = server[1..33], Y = server[33..] } });
        var key = RandomNumberGenerator.GetBytes(32);
        // DeriveKeyFromHash with SHA-256 gives 32 bytes, an AES-256 key, and the random 32-byte
        // session key is sealed under it.
        await client.CallAsync("finalizeKeyExchange", new[] { Seal(key, ecdh.DeriveKeyFromHash(serverKey.PublicKey, HashAlgorithmName.SHA256)) });
        // The password is sealed under the session key rather than the ECDH-derived key. The 'ä'
        // makes its UTF-8 form 9 bytes for 8 characters.
        await client.CallAsync("loginCredentials", new[] { "alice", Seal("pä$$word"u8.ToArray(), key) });

        var rejected = await LoginViewAsync(view => view.GetProperty("externalError").ValueKind == JsonValueKind.Object);
        // The controller must receive the password decrypted and intact, which proves both
        // unsealing steps.
        Assert.Equal(("alice", "pä$$word"), ServiceSignInTests.SentCredentials(controller));
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, rejected.GetProperty("externalError").GetProperty("message").GetString());
    }

    /// <summary>
    /// A profile reload from the web drops the setup work still queued, and a caller awaiting
    /// that work sees it cancelled.
    /// </summary>
    [Fact]
    public async Task WebProfileReloadCancelsQueuedSetupWork()
    {
        var logic = CreateLogic(new MemorySettings(), ClientType.Web);
        var setupLogic = logic.StatusProvider.SetupLogic;
        // One processing pass at the current time brings setup to the point where accepting user
        // approval queues work instead of running it.
        await setupLogic.ProcessAsync(Time.GetTimeInSecondsSinceStart());
        var approval = setupLogic.AcceptUserApprovalAsync();

        logic.StatusProvider.ReloadWebProfiles();

        // The work must fail as cancelled. If it never ends, WaitAsync throws TimeoutException
        // after 10 seconds, which fails the test rather than hanging it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => approval.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
