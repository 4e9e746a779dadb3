/*
 * Supplies a FIDO2 challenge to an OTP action. It marks the action as FIDO2 and processing, starts
 * the handler's FIDO2 task with this seed, and then asks the handler to redisplay the action.
 * On-boarding actions get no default data from it.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class FIDO2Otp : IOtpSeed
{
    public FIDO2Otp(string challenge, bool isRegistrationFlow)
    {
        Challenge = challenge;
        IsRegistrationFlow = isRegistrationFlow;
    }

    public string Challenge { get; }

    public bool IsRegistrationFlow { get; }

    public async Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.IsFido2 = true;
        action.Processing = true;
        handler.StartFido2OtpTask(action, this);
        await handler.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    { }
}
