using System.Text;
using Shared.Base.Stream;
using Shared.Communication.Rpc.Factory;
using Xunit;

namespace Tests.Transport;

/// <summary>
/// JSON-RPC as the updater and driver links build it: JsonRpcFactory over newline-delimited text on
/// a byte channel; the test plays the peer with raw lines.
/// </summary>
public class JsonRpcFactoryTests
{
    public class Target
    {
        public int Add(int a, int b) => a + b;
    }

    [Fact]
    public async Task CallsAndAnswersAreOneLineEach()
    {
        using var pair = new SocketPair();
        using var rpc = JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(pair.Project), "TestRpc", new Target());
        rpc.StartListening();

        pair.Peer.Send(Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"Add\",\"params\":[2,3]}\n"));
        var answer = Encoding.UTF8.GetString(await pair.Peer.ReadAsync().WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.EndsWith("}\n", answer);
        Assert.DoesNotContain("\r", answer);
        Assert.Contains("\"id\":7", answer);
        Assert.Contains("\"result\":5", answer);
    }
}
