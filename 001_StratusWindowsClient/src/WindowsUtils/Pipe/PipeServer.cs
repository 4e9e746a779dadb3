/*
 * Hosts one named pipe server stream that serves clients one at a time on a background task. Start
 * loops: it waits for a connection, runs the optional authorizer, and can verify the client's
 * Windows account by impersonating it. It then hands a PipeCommunication to OnConnectionOpen and
 * waits until that connection disconnects before waiting again on the same stream. Rejected
 * connections are disconnected and the loop continues. Dispose cancels the shared token source,
 * which ends both waits, and disposes the stream so the loop exits.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

using Shared.Base.Stream.Interfaces;
using Shared.Extensions;
using Shared.Debug;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

internal class PipeServer : ICommunicationServer
{
    /// <summary>
    /// Milliseconds the user check waits for the impersonated lookup before treating the user as
    /// unknown.
    /// </summary>
    const int CheckUserTimeout = 5000;

    readonly string _debugName;
    readonly string _allowedUser;
    readonly PipeConnectionAuthorizer _connectionAuthorizer;
    readonly NamedPipeServerStream _pipeServer;
    public bool IsDisposed { get; private set; }
    readonly CancellationTokenSource _cancellationTokenSource = new();

    /// <summary>
    /// Starts with an empty handler, so raising the event never needs a null check.
    /// </summary>
    public event ConnectionOpenDelegate OnConnectionOpen = _ => { };

    public PipeServer(NamedPipeServerStream serverStream, string debugName, string allowedUser = null,
        PipeConnectionAuthorizer connectionAuthorizer = null)
    {
        Log.Debug($"Creating pipe server '{debugName}'.");
        _debugName         = debugName;
        _allowedUser       = allowedUser;
        _connectionAuthorizer = connectionAuthorizer;
        _pipeServer = serverStream;
    }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        Log.Debug(_debugName.CreateCallerLog("Stopping."));
        // Cancelling first wakes the loop from WaitForConnectionAsync or from waiting on the
        // current client; the loop then sees IsDisposed and stops.
        _cancellationTokenSource.Cancel();
        _pipeServer.Dispose();
        Log.Trace(_debugName.CreateCallerLog("Waiting for worker thread to end."));
        Log.Debug(_debugName.CreateCallerLog("Stopped."));
    }

    public void Start()
    {
        Log.Info(_debugName.CreateCallerLog("Starting."));

        Task.Run(async () =>
        {
            while (!IsDisposed)
            {
                try
                {
                    Log.Trace(_debugName.CreateCallerLog("Waiting for new client."));

                    await _pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);

                    // A rejected connection is disconnected; the same stream instance is waited on
                    // again.
                    var (isValidConnection, errMsg) = CheckIfValidConnection();
                    if (!isValidConnection)
                    {
                        Log.Warn(_debugName.CreateCallerLog($"Connection closed: {errMsg}"));
                        _pipeServer.Disconnect();
                        continue;
                    }

                    Log.Trace(_debugName.CreateCallerLog("Pipe connected."));

                    var (isValidUser, firstReadByte) = CheckIfValidUser(_allowedUser);
                    if (!isValidUser)
                    {
                        Log.Warn(_debugName.CreateCallerLog("Unable to check impersonated user. Closing connection."));
                        _pipeServer.Disconnect();
                        continue;
                    }

                    try
                    {
                        // The byte consumed by the user check is handed on so the reader sees the
                        // full message. The next client is waited for once this one has
                        // disconnected.
                        var pipeCommunication = new PipeCommunication(new PipeServerCommunication(_pipeServer), firstReadByte: firstReadByte);
                        // Continuations run asynchronously, so the loop does not resume inside
                        // PipeCommunication.Dispose on the thread that raised OnDisconnected.
                        var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        pipeCommunication.OnDisconnected += () => disconnected.TrySetResult();
                        OnConnectionOpen(pipeCommunication);
                        // If the server is disposed while a client is connected, this wait throws
                        // OperationCanceledException, which is caught just below.
                        await disconnected.Task.WaitAsync(_cancellationTokenSource.Token);
                    }
                    catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
                    {
                        Log.Warn(_debugName.CreateCallerLog($"Pipe connection closed with reason '{ex.Message}'."));
                    }
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
                {
                    Log.Warn(_debugName.CreateCallerLog($"Connection was closed abruptly with reason '{ex.Message}'. Ignoring it."));
                }
            }

            Log.Trace(_debugName.CreateCallerLog("Finished"));
        }, _cancellationTokenSource.Token);
    }

    (bool IsValid, string ErrMsg) CheckIfValidConnection() => _connectionAuthorizer?.Invoke(_pipeServer) ?? (true, null);

    (bool IsValid, byte? FirstReadByte) CheckIfValidUser(string allowedUser)
    {
        // Without a required user, every client is accepted and no byte is read.
        if (allowedUser is null)
        {
            return (true, default);
        }

        // A pipe client can be impersonated only after data has been read from it, so one byte is
        // read first and returned so it can be replayed to the reader.
        var firstByte = (byte)_pipeServer.ReadByte();
        string userName = null;
        using var resetEvent = new AutoResetEvent(false);
        _pipeServer.RunAsClient(new PipeStreamImpersonationWorker(() =>
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            // ReSharper disable once AccessToDisposedClosure
            userName = identity.Name;
            resetEvent.Set();
        }));

        // If the lookup does not finish within CheckUserTimeout, userName stays null and the
        // comparison below fails.
        resetEvent.WaitOne(CheckUserTimeout);

        var isValidUser = string.Equals(allowedUser, userName, StringComparison.CurrentCultureIgnoreCase);
        return (isValidUser, firstByte);
    }
}
