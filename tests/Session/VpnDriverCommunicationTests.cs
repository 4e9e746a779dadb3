/*
 * Drives VpnDriverCommunication through a TextLinePair that plays the driver. The project's writes
 * are split at each newline into lines that the test reads with ReceiveAsync, and each line passed
 * to Send is what the project reads next. Both tests call ConnectAsync and take the hello line off
 * the pipe first, so later reads see the next request and not the greeting. The first test feeds a
 * status notification and checks the Sites handed to OnSiteStatusChanged. The second answers a
 * deploy request with a JSON-RPC error and checks both the thrown RpcException and the OnError
 * event.
 */
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Communication.Rpc;
using Shared.Vpn;
using Xunit;

namespace Tests.Session;

/// <summary>
/// VpnDriverCommunication over the driver's newline-delimited JSON-RPC; the test plays the driver.
/// The constructor calls the native shim (multi-user check), so these need the shim library or
/// its stand-in on the probing path.
/// </summary>
public class VpnDriverCommunicationTests
{
    [Fact]
    public async Task HelloThenStatusGivesSiteStates()
    {
        var driver = new TextLinePair();
        var communication = new VpnDriverCommunication(driver);
        // TrySetResult keeps only the first Sites raised; the await below gives it at most ten
        // seconds to arrive.
        var received = new TaskCompletionSource<Sites>();
        communication.OnSiteStatusChanged += (sites, _, _) => received.TrySetResult(sites);

        await communication.ConnectAsync();
        Assert.Equal("hello", (string?)JsonNode.Parse(await driver.ReceiveAsync())!["method"]);

        driver.Send("""{"jsonrpc":"2.0","method":"status","params":{"id":"staticid","sites":{"s1":{"status":"up","gateway":"gw1"},"s2":{"status":"disconnected"},"s3":{}}}}""");
        var statuses = (await received.Task.WaitAsync(TimeSpan.FromSeconds(10))).Statuses;

        Assert.Equal(SiteState.Up, statuses["s1"].SiteState);
        Assert.Equal("gw1", statuses["s1"].GatewayName);
        Assert.Equal(SiteState.Disconnected, statuses["s2"].SiteState);
        // The s3 entry is an empty object with no status field, and the test expects it to come
        // out as Down.
        Assert.Equal(SiteState.Down, statuses["s3"].SiteState);
    }

    [Fact]
    public async Task DeployRejectedByTheDriverRaisesItsError()
    {
        var driver = new TextLinePair();
        var communication = new VpnDriverCommunication(driver);
        (VpnErrorCode Code, string Message)? error = null;
        communication.OnError += (code, message) => error = (code, message);
        await communication.ConnectAsync();
        await driver.ReceiveAsync(); // hello

        // The deploy task starts here but is not awaited yet, because it can only finish once the
        // reply below is sent.
        var deploy = communication.DeployAsync(new SiteConfig([]));
        var request = JsonNode.Parse(await driver.ReceiveAsync())!;
        Assert.Equal("deploy", (string?)request["method"]);
        Assert.Equal("staticid", (string?)request["params"]!["id"]);
        // The request's id is echoed back as raw JSON through ToJsonString, so the reply matches
        // whether the id is a number or a string. Error code 3 is the code expected to map to
        // SslError.
        driver.Send($$$"""{"jsonrpc":"2.0","id":{{{request["id"]!.ToJsonString()}}},"error":{"code":3,"message":"tls failed"}}""");

        await Assert.ThrowsAsync<RpcException>(() => deploy);
        Assert.Equal((VpnErrorCode.SslError, "tls failed"), error);
    }
}
