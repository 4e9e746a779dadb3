/*
 * Holds authenticator-app enrolment data: a secret, barcode, otpauth URL and input type.
 * InitializeActionAsync copies all four onto an OTP action and returns a completed task. Unlike
 * the other seeds here, it does not ask the handler for new input.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// An implementation of the MFA Google Authenticator CSR seed.
/// </summary>
public class SecretOtp : IOtpSeed
{
    private string? secret;

    private string? barcode;

    private string? otpAuthUrl;

    private string? inputType;

    public SecretOtp(string? secret, string? barcode, string? otpAuthUrl, string? inputType)
    {
        this.secret = secret;
        this.barcode = barcode;
        this.otpAuthUrl = otpAuthUrl;
        this.inputType = inputType;
    }

    public Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.Secret = secret;
        action.Barcode = barcode;
        action.OtpUrl = otpAuthUrl;
        action.InputType = inputType;
        return Task.CompletedTask;
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        // Data is copied only when the secret is non-empty. A seed with a null or empty secret
        // leaves all of the action's existing values in place, including its input type.
        if (!string.IsNullOrEmpty(secret))
        {
            action.Secret = secret;
            action.Barcode = barcode;
            action.OtpAuthUrl = otpAuthUrl;
            action.InputType = inputType;
        }
    }
}
