using System;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.Updater.Contracts;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using StreamJsonRpc;

namespace Stratus.WindowsClient.Updater;

/// <summary>
/// The desktop side of the update service pipe: asks the service to run a downloaded installer.
/// </summary>
public class UpdaterClient : IDisposable
{
    private const int ConnectTimeoutSeconds = 5;

    private readonly PipeClientFactory _pipeFactory = new PipeClientFactory(ServiceConstants.UpdateServicePipeName, ConnectTimeoutSeconds);
    private ITextMessageCommunication _communication;
    private JsonRpc _jsonRpc;

    /// <summary>
    /// Connects to the update service; throws when the service does not answer in time.
    /// </summary>
    public void Start()
    {
        _communication = _pipeFactory.Create();
        _jsonRpc = JsonRpcFactory.CreateJsonRpc(_communication, "UpdaterClientRpc");
        _jsonRpc.StartListening();
    }

    /// <summary>
    /// Sends the installer path as the "update" request; true when the service started it.
    /// </summary>
    public Task<bool> TryUpdateAsync(string path)
    {
        if (_jsonRpc == null)
        {
            throw new InvalidOperationException("Updater client is not started.");
        }

        Log.Info($"Requesting update with installer '{path}'.");
        return _jsonRpc.InvokeWithParameterObjectAsync<bool>("update", new UpdateContract { Path = path });
    }

    public void Dispose()
    {
        _jsonRpc?.Dispose();
        _communication?.Dispose();
        _jsonRpc = null;
        _communication = null;
    }
}
