/*
 * Bundles the values for one OTP validation request into a struct. Every field is fixed at
 * construction except the OTP itself, which has a setter. ToString prints only the remedy
 * properties, state and timeout, so the OTP value and the push, FIDO2 and send-password flags stay
 * out of log text.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public struct OtpRequestInformation
{
    private readonly RemedyProperties remedyProperties;

    private string otp;

    private readonly string? state;

    private readonly int timeout;

    private readonly bool push;

    private readonly bool fido2;

    private bool sendPassword;
    
    public OtpRequestInformation(RemedyProperties remedyProperties, string otp, string? state, int timeout, bool push, bool fido2, bool sendPassword)
    {
        this.remedyProperties = remedyProperties;
        this.otp = otp;
        this.state = state;
        this.timeout = timeout;
        this.push = push;
        this.fido2 = fido2;
        this.sendPassword = sendPassword;
    }

    public readonly RemedyProperties RemedyProperties => remedyProperties;

    /// <summary>
    /// Otp is the only settable member. Because this is a struct, setting it on a copy leaves the
    /// original value unchanged.
    /// </summary>
    public string Otp { readonly get => otp; set => otp = value; }

    public readonly string? State => state;

    public readonly int Timeout => timeout;

    public readonly bool Push => push;

    public readonly bool FIDO2 => fido2;

    public readonly bool SendPassword => sendPassword;
    
    public override string ToString()
    {
        return $"RemedyProperties: '{RemedyProperties}', State: '{State}', Timeout: '{Timeout}'";
    }
}
