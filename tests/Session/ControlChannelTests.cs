/*
 * Drives ControlChannelClient and a gateway logic over an in-memory TextLinePair, with the test
 * reading and writing the raw JSON-RPC lines on the gateway side. DispatchProxy subclasses supply
 * interface implementations without writing them out: one throws on every call, the other returns
 * null. The tests cover an error reply to a token update, a refused log request from the gateway,
 * a lost link, and a login held back until a claims token exists.
 */
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Factory;
using Shared.Utility;
using Shared.Utility.Json;
using Tests.App;
using Tests.Support;
using Xunit;

namespace Tests.Session;

/// <summary>
/// The control channel client as ControlChannelFactory builds it (JsonRpcFactory over a text
/// link); the test plays the gateway.
/// </summary>
public class ControlChannelTests
{
    /// <summary>
    /// Builds the JsonRpc with the remedy service, creates the client on it, and only then starts
    /// listening, so every test gets the same client setup.
    /// </summary>
    private static ControlChannelClient Connect(TextLinePair gateway)
    {
        // Every call on this receiver throws, which gives a client without log collection.
        var receiver = DispatchProxy.Create<IControlChannelRemedyEvents, NoLogCollection>();
        var jsonRpc = JsonRpcFactory.CreateJsonRpc(gateway, "ControlChannelRpc", new ControlChannelClientRpcService(receiver));
        // The 3 passed here comes back as the Version parameter of update-tokens requests, as the
        // first test checks.
        var client = new ControlChannelClient(jsonRpc, 3, "test");
        jsonRpc.StartListening();
        return client;
    }

    [Fact]
    public async Task RevokedEntitlementTokenReplyAsksForANewToken()
    {
        var gateway = new TextLinePair();
        using var client = Connect(gateway);

        // The handler comes back at once, and its result is collected only when the gateway's
        // reply arrives.
        var handler = client.BeginUpdateTokens(null, null, null!);
        var request = JsonNode.Parse(await gateway.ReceiveAsync())!;
        Assert.Equal("update-tokens", (string?)request["method"]);
        Assert.Equal(3, (int?)request["params"]!["Version"]);
        // The reply reuses the request id as serialized JSON, so a number or string id matches
        // exactly. The test expects error code 7 to surface as
        // NewEntitlementTokenRequiredException.
        gateway.Send($$$"""{"jsonrpc":"2.0","id":{{{request["id"]!.ToJsonString()}}},"error":{"code":7,"message":"revoked"}}""");

        // GetResult is read only after ResultCollected reports true, so the result is already
        // there when it is read.
        await Wait.UntilAsync(handler.ResultCollected);
        Assert.Throws<NewEntitlementTokenRequiredException>(() => handler.GetResult());
    }

    /// <summary>
    /// A client without log collection: its receiver supports no remedy event.
    /// </summary>
    public class NoLogCollection : DispatchProxy
    {
        protected override object Invoke(MethodInfo? targetMethod, object?[]? args) => throw new NotImplementedException();
    }

    /// <summary>
    /// Site status that never reports a site down.
    /// </summary>
    public class QuietSiteStatus : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => null;
    }

    /// <summary>
    /// A gateway logic made by GatewayLogicFactory does not count as connected while the claims
    /// token for its due login is missing, and logs in once the token arrives.
    /// </summary>
    [Fact]
    public async Task LoginWaitsForTheClaimsToken()
    {
        var gateway = new TextLinePair();
        // The middle segment carries the token id and an expiry years ahead, so the entitlement
        // token stays valid for the test.
        var jwt = "e30." + Base64UrlEncoder.Encode(Encoding.UTF8.GetBytes("""{"tokenId":"e1","expires":"2030-01-01T00:00:00Z"}""")) + ".sig";
        var tokens = new TokenProvider { AuthorizationData = TokenParser.ParseAuthorizationData(Serializer.ToObject<AuthorizationResponseContract>(
            $$"""{"sites":[{"id":"s1","name":"Corp","entitlementToken":"{{jwt}}","gateways":[{"name":"gw1","host":"gw1.corp"}]}]}""")) };
        var deviceClaims = new DeviceClaimsHandler(null!, new AppConfiguration(new MemorySettings(), new MemorySecureStorage()), ClientType.Full);
        var factory = new GatewayLogicFactory(gateway, tokens, deviceClaims, DispatchProxy.Create<ISiteStatusProvider, QuietSiteStatus>(), null!, null!);
        using var logic = factory.CreateGatewayLogic("Corp", "gw1", "test", null!)!;
        var now = 0.0;
        // Each Process call adds 10 to now: the first round passes 10 and 20, and the second
        // passes 30 and 40, so time keeps moving forward.
        void ProcessUntilDue() { logic.Process(now += 10); logic.Process(now += 10); }

        ProcessUntilDue();
        // No AuthenticationData exists yet, so there is no claims token and the logic does not
        // count as connected.
        Assert.False(logic.IsConnected);

        // The claims token expires an hour from now, so it is still valid when the next round
        // runs.
        tokens.AuthenticationData = new AuthenticationData(new ClaimsToken("claims", new ClaimsTokenInfo("c1", "CN=ann", "ann", DateTime.Now.AddHours(1))),
            [], [], "", [], [], false, false, null!, 0, false);
        ProcessUntilDue();
        // The first line the gateway receives after the token arrives is the login request.
        Assert.Equal("login", (string?)JsonNode.Parse(await gateway.ReceiveAsync())!["method"]);
    }

    [Fact]
    public async Task SendLogsWithoutLogCollectionIsRefusedWithItsOwnCode()
    {
        var gateway = new TextLinePair();
        using var client = Connect(gateway);

        // The gateway sends a request to the client here, the reverse of the direction in the
        // other tests.
        gateway.Send("""{"jsonrpc":"2.0","id":1,"method":"send-logs","params":{"id":"7","hostname":"pc"}}""");

        var reply = JsonNode.Parse(await gateway.ReceiveAsync())!;
        // The receiver throws on the call, and the client answers with the CollectLogsFailure code
        // rather than a generic error.
        Assert.Equal((int)ControlChannelError.CollectLogsFailure, (int?)reply["error"]!["code"]);
    }

    [Fact]
    public async Task LostLinkMarksTheConnectionFailed()
    {
        var gateway = new TextLinePair();
        using var client = Connect(gateway);
        // The client counts as connected as soon as Connect returns, before any traffic has
        // passed.
        Assert.Equal(Connection.Connected, client.Connection);

        // Closing the gateway side ends the link that the client is listening on.
        gateway.Close();

        await Wait.UntilAsync(() => client.Connection != Connection.Connected);
        // After leaving Connected, the client must be in Failed and not in some other state.
        Assert.Equal(Connection.Failed, client.Connection);
    }
}
