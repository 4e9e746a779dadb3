using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Picks the text shown when the controller rejects an OTP.
/// </summary>
public static class ControllerOtp
{
    /// <summary>
    /// A rejection that is not about the input (isInputError false) is an internal error;
    /// otherwise the text names what was rejected: the FIDO2 key, the push approval or the code.
    /// </summary>
    public static string GetOtpErrorMessage(bool push, bool fido2, bool isInputError)
    {
        if (!isInputError)
        {
            return DisplayMessages.InternalError;
        }

        if (fido2)
        {
            return I18NHelper.Localize("Fido2AuthenticationFailed");
        }

        return I18NHelper.Localize(push ? "OtpPushRejected" : "InvalidOtp");
    }
}
