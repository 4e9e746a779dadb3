/*
 * Sets up an OTP action for push approval. It copies the timeout and the send-password flag, marks
 * the action as push and processing, starts the handler's OTP task, and then asks for the action
 * to be redisplayed. On-boarding actions get no default data.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// An implementation of the MFA Push Otp option
/// </summary>
public class PushOtp : OtpSeedWithTimeout
{
    public bool SendPassword { get; }

    public PushOtp(bool sendPassword, int timeout)
    {
        SendPassword = sendPassword;
        Timeout = timeout;
    }

    public override async Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.Timeout = Timeout;
        action.SendPassword = SendPassword;
        action.IsPush = true;
        action.Processing = true;
        // The OTP task is started before the redisplay request is awaited.
        handler.StartOtpTask(action);
        await handler.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    public override void DefaultActionData(OnBoardingOtpAction action)
    { }
}
