using System.Reflection;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Communication.Rpc.Factory;
using Tests.Support;
using Xunit;

namespace Tests.Session;

/// <summary>
/// The control channel client as ControlChannelFactory builds it (JsonRpcFactory over a text
/// link); the test plays the gateway.
/// </summary>
public class ControlChannelTests
{
    private static ControlChannelClient Connect(TextLinePair gateway)
    {
        var receiver = DispatchProxy.Create<IControlChannelRemedyEvents, NoLogCollection>();
        var jsonRpc = JsonRpcFactory.CreateJsonRpc(gateway, "ControlChannelRpc", new ControlChannelClientRpcService(receiver));
        var client = new ControlChannelClient(jsonRpc, 3, "test");
        jsonRpc.StartListening();
        return client;
    }

    [Fact]
    public async Task RevokedEntitlementTokenReplyAsksForANewToken()
    {
        var gateway = new TextLinePair();
        using var client = Connect(gateway);

        var handler = client.BeginUpdateTokens(null, null, null!);
        var request = JsonNode.Parse(await gateway.ReceiveAsync())!;
        Assert.Equal("update-tokens", (string?)request["method"]);
        Assert.Equal(3, (int?)request["params"]!["Version"]);
        gateway.Send($$$"""{"jsonrpc":"2.0","id":{{{request["id"]!.ToJsonString()}}},"error":{"code":7,"message":"revoked"}}""");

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

    [Fact]
    public async Task SendLogsWithoutLogCollectionIsRefusedWithItsOwnCode()
    {
        var gateway = new TextLinePair();
        using var client = Connect(gateway);

        gateway.Send("""{"jsonrpc":"2.0","id":1,"method":"send-logs","params":{"id":"7","hostname":"pc"}}""");

        var reply = JsonNode.Parse(await gateway.ReceiveAsync())!;
        Assert.Equal((int)ControlChannelError.CollectLogsFailure, (int?)reply["error"]!["code"]);
    }

    [Fact]
    public async Task LostLinkMarksTheConnectionFailed()
    {
        var gateway = new TextLinePair();
        using var client = Connect(gateway);
        Assert.Equal(Connection.Connected, client.Connection);

        gateway.Close();

        await Wait.UntilAsync(() => client.Connection != Connection.Connected);
        Assert.Equal(Connection.Failed, client.Connection);
    }
}
