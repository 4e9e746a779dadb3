namespace Shared.FIDO2;

/// <summary>
/// Security keys on USB through the native shimfido2 library. The native calls block until the key
/// answers, so they run on the thread pool; a cancelled token only stops the wait.
/// </summary>
public class Fido2OverUsbCommunication : IFido2Communication
{
    public Task<Fido2Result> RegisterAsync(string request, CancellationToken token)
    {
        return RunAsync(() => (Fido2Wrapper.shim_fido2_register(request, out var error), error), token);
    }

    public Task<Fido2Result> AuthenticateAsync(string request, CancellationToken token)
    {
        return RunAsync(() => (Fido2Wrapper.shim_fido2_authenticate(request, out var error), error), token);
    }

    public bool IsNull() => false;

    private static async Task<Fido2Result> RunAsync(Func<(string Response, Fido2ErrorCode Error)> call, CancellationToken token)
    {
        var (response, error) = await Task.Run(call, token).WaitAsync(token).ConfigureAwait(false);
        return new Fido2Result { Response = response, Error = error };
    }
}
