using Shared.Client.Logic.Factory;
using Shared.Client.Service;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

public static class PipeServiceListenerFactoryExtensions
{
    /// <summary>
    /// Loopback port the UI connects to when debugging over a websocket instead of the pipe.
    /// </summary>
    public const int DebugWebsocketPort = 29000;

    /// <summary>
    /// Keeps the pipe listener unless <paramref name="useWebsocket"/> asks for the debug websocket
    /// listener on <see cref="DebugWebsocketPort"/>.
    /// </summary>
    public static IServiceListenerFactory WithDebugWebsocketOverride(this PipeServiceListenerFactory factory,
        bool useWebsocket, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory)
    {
        return useWebsocket
            ? new LocalServiceListenerFactory(DebugWebsocketPort, quitOnConnectionLost, empowerLiveAppFactory)
            : factory;
    }
}
