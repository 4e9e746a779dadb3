/*
 * Drives one FIDO2 security-key operation through an IFido2Communication and reports progress
 * through Status, Error, Result and the OnStateChangeAsync event. InitiateAsync cancels any
 * earlier run, clears the shared state and starts RunAsync on the thread pool with a fresh token.
 * RunAsync sends the challenge, first without a PIN. When the key asks for a PIN or rejects one,
 * it waits on a TaskCompletionSource that the Pin setter completes, then sends again. Every status
 * change goes through SetStatusAsync, which drops updates from a cancelled run, so an old run
 * cannot overwrite a reset or a newer operation.
 */
using System.Text.Json;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.FIDO2;

/// <summary>
/// Runs one security-key registration or authentication at a time and reports each state change.
/// When the key asks for a PIN the operation waits, still active, until Pin is set, then retries
/// with it.
/// </summary>
public class Fido2Handler(IFido2Communication communication)
{
    private readonly object _lock = new();
    private CancellationTokenSource? _cancellation;
    private TaskCompletionSource<string>? _pinEntered;
    private Task? _operation;
    private string? _pin;

    public event Func<Task>? OnStateChangeAsync;

    public Fido2Status Status { get; private set; } = Fido2Status.Inactive;

    /// <summary>
    /// Message for the user (null when there is none) and the authenticator's code.
    /// </summary>
    public (string? Message, Fido2ErrorCode Code) Error { get; private set; }

    /// <summary>
    /// The authenticator's response once Status is Success.
    /// </summary>
    public string? Result { get; private set; }

    /// <summary>
    /// A PIN set while the key waits for one resumes the operation.
    /// </summary>
    public string? Pin
    {
        get => _pin;
        set
        {
            _pin = value;
            // A null or empty value leaves the operation waiting; TrySetResult makes a second PIN
            // for the same prompt a no-op.
            if (!string.IsNullOrEmpty(value))
                _pinEntered?.TrySetResult(value);
        }
    }

    public bool IsNull() => communication.IsNull();

    public bool IsCanceled() => _cancellation?.IsCancellationRequested ?? false;

    public bool IsActive() => _operation is { IsCompleted: false };

    public async Task InitiateAsync(FIDO2Otp otp)
    {
        CancellationTokenSource cancellation;
        lock (_lock)
        {
            // Cancelling the old source silences its RunAsync, because SetStatusAsync ignores a
            // cancelled token.
            _cancellation?.Cancel();
            _cancellation = cancellation = new CancellationTokenSource();
            Result = null;
            Error = default;
            _pin = null;
        }

        await SetStatusAsync(Fido2Status.WaitingForAuthenticator, cancellation.Token).ConfigureAwait(false);
        // Status is already WaitingForAuthenticator before the run starts, so listeners see it
        // even if the key answers at once.
        _operation = Task.Run(() => RunAsync(otp, cancellation.Token));
    }

    /// <summary>
    /// Stops any running operation and forgets its state and listeners.
    /// </summary>
    public Task ResetAsync()
    {
        lock (_lock)
        {
            _cancellation?.Cancel();
            // Ends a pending wait for a PIN, so the waiting run exits instead of waiting forever.
            _pinEntered?.TrySetCanceled();
            _operation = null;
            _pin = null;
            Result = null;
            Error = default;
            Status = Fido2Status.Inactive;
            OnStateChangeAsync = null;
        }

        return Task.CompletedTask;
    }

    public Task CleanUpAsync() => ResetAsync();

    private async Task RunAsync(FIDO2Otp otp, CancellationToken token)
    {
        string? pin = null;
        try
        {
            while (true)
            {
                // pin is null on the first pass and the last entered PIN on later passes.
                var request = JsonSerializer.Serialize(new { challenge = otp.Challenge, pin });
                var result = otp.IsRegistrationFlow
                    ? await communication.RegisterAsync(request, token).ConfigureAwait(false)
                    : await communication.AuthenticateAsync(request, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();

                if (result.Error == Fido2ErrorCode.NoError)
                {
                    Result = result.Response;
                    await SetStatusAsync(Fido2Status.Success, token).ConfigureAwait(false);
                    return;
                }

                if (result.Error is not (Fido2ErrorCode.FidoErrPinRequired or Fido2ErrorCode.FidoErrPinInvalid or Fido2ErrorCode.PinInvalid))
                {
                    Log.Warn($"FIDO2 operation failed: {result.Error}");
                    Error = (DisplayMessages.FIDO2InternalError, result.Error);
                    await SetStatusAsync(Fido2Status.Error, token).ConfigureAwait(false);
                    return;
                }

                // A rejected PIN is reported and a new one is awaited.
                Error = (null, result.Error);
                // A new source for each prompt keeps a PIN entered for an earlier prompt from
                // completing this one. RunContinuationsAsynchronously keeps the loop from resuming
                // inside the Pin setter's caller.
                _pinEntered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                // After a rejected PIN the stored one is cleared, so the user must enter a new
                // one. On the first prompt, a PIN set in advance resumes the operation at once.
                if (pin != null)
                    _pin = null;
                else if (!string.IsNullOrEmpty(_pin))
                    _pinEntered.TrySetResult(_pin);

                await SetStatusAsync(Fido2Status.PinRequired, token).ConfigureAwait(false);
                // Throws OperationCanceledException on a reset or a new operation, which ends in
                // the quiet catch below.
                pin = await _pinEntered.Task.WaitAsync(token).ConfigureAwait(false);
                await SetStatusAsync(Fido2Status.WaitingForAuthenticator, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Log.Debug("FIDO2 operation cancelled.");
        }
        catch (Exception e)
        {
            // An error caused by cancelling is not reported as a failure.
            if (token.IsCancellationRequested)
                return;

            Log.Error("FIDO2 operation failed: " + e.Message);
            Error = (DisplayMessages.FIDO2InternalError, Fido2ErrorCode.FidoErrInternal);
            await SetStatusAsync(Fido2Status.Error, token).ConfigureAwait(false);
        }
    }

    private async Task SetStatusAsync(Fido2Status status, CancellationToken token)
    {
        if (token.IsCancellationRequested)
            return;

        Status = status;
        // Copied to a local, so a ResetAsync that clears the event after the null check cannot
        // lead to a call on null.
        var handler = OnStateChangeAsync;
        if (handler != null)
            await handler().ConfigureAwait(false);
    }
}
