/*
 * Exposes an event raised with a PipeCommunication when a pipe stream opens.
 */
namespace Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces
{
    public delegate void PipeStreamOpenDelegate(PipeCommunication pipeStream);

    public interface IPipeStreamTransceiver
    {
        event PipeStreamOpenDelegate OnPipeStreamOpen;
    }
}
