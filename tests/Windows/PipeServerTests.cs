/*
 * Checks that PipeServer's connectionAuthorizer can turn a caller away, and that the server then
 * serves the next caller on the same single-instance pipe.
 */
using System.IO.Pipes;
using Shared.Base.Stream.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Xunit;

namespace Tests.Windows;

public class PipeServerTests
{
    private static NamedPipeClientStream Connect(string pipeName)
    {
        var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        client.Connect(5000);
        return client;
    }

    [Fact]
    public async Task RejectedCallerIsDisconnectedAndTheNextOneIsServed()
    {
        var pipeName = "evsatix.headless.service." + Guid.NewGuid();
        var callers = 0;
        // The counter makes the authorizer reject the first caller (1 > 1 is false) and accept the
        // second (2 > 1).
        using var server = new PipeServer(new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous),
            pipeName, connectionAuthorizer: _ => (++callers > 1, "first caller rejected"));
        var opened = new TaskCompletionSource<ICommunication>();
        server.OnConnectionOpen += communication => opened.TrySetResult(communication);
        server.Start();

        using var rejected = Connect(pipeName);
        // A read returning 0 bytes shows that the server closed its end for the rejected caller.
        Assert.Equal(0, await rejected.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        using var accepted = Connect(pipeName);
        // OnConnectionOpen firing within ten seconds shows that the second caller got through.
        await opened.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
