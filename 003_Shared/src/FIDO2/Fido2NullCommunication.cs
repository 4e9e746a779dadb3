namespace Shared.FIDO2;

/// <summary>
/// For platforms without a FIDO2 transport; IsNull tells callers to show the key as unsupported.
/// </summary>
public class Fido2NullCommunication : IFido2Communication
{
    public Task<Fido2Result> RegisterAsync(string request, CancellationToken token)
    {
        throw new PlatformNotSupportedException("FIDO2 is not available on this platform.");
    }

    public Task<Fido2Result> AuthenticateAsync(string request, CancellationToken token)
    {
        throw new PlatformNotSupportedException("FIDO2 is not available on this platform.");
    }

    public bool IsNull() => true;
}
