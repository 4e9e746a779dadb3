using System.IO.Pipes;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Tests.Support;

/// <summary>
/// The program's PipeServer over a plain byte-mode named pipe, in place of PipeServerFactory,
/// whose pipe ACL exists on Windows only.
/// </summary>
internal class TestPipeServerFactory(string pipeName) : IServiceServerCommunicationFactory
{
    public ICommunicationServer Create(string? workingDirectory = null, bool start = true)
    {
        var server = new PipeServer(new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous), pipeName);
        if (start)
            server.Start();
        return server;
    }
}
