/*
 * Carries a RADIUS challenge reply: its state, timeout, input type and a private response message.
 * InitializeActionAsync copies these onto an OTP action and requests new input. The static helpers
 * let callers holding any IOtpSeed read the challenge state or put the response message into
 * display text.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// An implementation of the MFA Radius challenge option, which can be consumed by <see cref="OtpRemedyHandler"/>
/// </summary>
public class RadiusChallenge : OtpSeedWithTimeout
{
    private string? ResponseMessage { get; }

    /// <summary>
    /// A Radius specific Challenge-State value for the OTP.
    /// </summary>
    public string? State { get; }

    public string? InputType { get; }
    
    public RadiusChallenge(string? responseMessage, string? state, int timeout, string? inputType)
    {
        ResponseMessage = responseMessage;
        State = state;
        Timeout = timeout;
        InputType = inputType;
    }

    public override async Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        // A null State becomes an empty string, so RadiusState is never null on the action.
        action.RadiusState = State ?? "";
        action.Timeout = Timeout;
        action.InputType = InputType;
        await handler.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    public override void DefaultActionData(OnBoardingOtpAction action)
    {
        action.InputType = InputType;
    }

    /// <summary>
    /// Returns null for any other seed type but an empty string for a challenge with no state, so
    /// callers can tell the two cases apart.
    /// </summary>
    public static string? OnBoardingState(IOtpSeed seed)
    {
        if (seed is not RadiusChallenge challenge)
        {
            return null;
        }
        return challenge.State ?? "";
    }

    public const string RadiusMessagePlaceholder = "%RADIUS_MESSAGE%";
    public static string? ReplaceRadiusMessagePlaceholder(string? message, IOtpSeed seed)
    {
        // Line breaks in the response become <br/>. The \r\n pair is replaced first, so it gives
        // one tag rather than two: "a\r\nb" becomes "a<br/>b". A null message returns null. A
        // non-RADIUS seed or a missing response replaces the placeholder with an empty string.
        return message?.Replace(RadiusMessagePlaceholder, (seed as RadiusChallenge)?.ResponseMessage?.Replace("\r\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>") ?? string.Empty);
    }
}
