namespace Shared.FIDO2;

/// <summary>
/// What the authenticator returned: the response for the controller, or an error code.
/// </summary>
public class Fido2Result
{
    public string? Response { get; init; }
    public Fido2ErrorCode Error { get; init; }
}
