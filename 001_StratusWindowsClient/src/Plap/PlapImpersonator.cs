/*
 * Tracks the latest pipe opened by a stream transceiver and runs delegates through that pipe's
 * Impersonate calls. AddStreamListener keeps one transceiver subscribed at a time. Each pipe it
 * opens replaces the stored pipe, takes over the disconnect handler and raises
 * OnNewImpersonatorAvailable. A disconnect clears the stored pipe. After that, ImpersonateAsync
 * throws, while the ImpersonateOrRun methods run the delegate in the caller's own context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Extensions;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.Plap;

public class PlapImpersonator
{
    public event Action OnNewImpersonatorAvailable;

    private IPipeStreamTransceiver _streamTransceiver;
    private readonly Lock _transceiverLock = new();
    private PipeCommunication _pipeCommunication;
    public void AddStreamListener(IPipeStreamTransceiver pipeStreamTransceiver)
    {
        Log.Debug("Got new stream listener");
        // The lock keeps concurrent calls from leaving two transceivers subscribed to
        // OnPipeStreamOpen.
        using var @lock = _transceiverLock.EnterScope();

        if (_streamTransceiver is not null)
            _streamTransceiver.OnPipeStreamOpen -= OnPipeStreamOpen;
        
        _streamTransceiver = pipeStreamTransceiver;
        pipeStreamTransceiver.OnPipeStreamOpen += OnPipeStreamOpen;
    }

    private void OnPipeStreamOpen(PipeCommunication pipeCommunication)
    {
        Log.Debug("ImpersonateStreamOpen");
        var previousPipe = _pipeCommunication;
        // Unhooking the old pipe means a late disconnect from it cannot null out the newer pipe
        // stored below.
        if (previousPipe is not null)
            previousPipe.OnDisconnected -= PipeCommunicationOnDisconnected;
        _pipeCommunication = pipeCommunication;
        _pipeCommunication.OnDisconnected += PipeCommunicationOnDisconnected;
        OnNewImpersonatorAvailable?.Invoke();
    }

    private void PipeCommunicationOnDisconnected()
    {
        Log.Debug("Pipe stream disconnected");
        _pipeCommunication = null;
    }

    public async Task<T> ImpersonateAsync<T>(Func<Task<T>> func)
    {
        if (_pipeCommunication is null) throw new InvalidOperationException("No pipe to impersonate over.");
        // The pipe's ImpersonateAsync takes a delegate with no result, so the value is carried out
        // through this captured variable.
        var result = default(T);
        await _pipeCommunication.ImpersonateAsync(async () => result = await func().ConfigureAwait(false)).ConfigureAwait(false);
        return result;
    }

    public T ImpersonateOrRun<T>(Func<T> func)
    {
        if (_pipeCommunication is not null)
        {
            var result = default(T);
            _pipeCommunication.Impersonate(() =>
            {
                result = func();
            });
            return result;
        }
        else
        {
            Log.Debug("No pipe communication exists for impersonation.");
            return func();
        }
    }
        

    public async Task<T> ImpersonateOrRunAsync<T>(Func<Task<T>> func)
    {
        if (_pipeCommunication is not null)
        {
            var result = default(T);
            await _pipeCommunication.ImpersonateAsync(async () =>
            {
                result = await func().ConfigureAwait(false);
            }).ConfigureAwait(false);
            return result;
        }
        else
        {
            Log.Debug("No pipe communication exists for impersonation.");
            return await func().ConfigureAwait(false);
        }
    }
}
