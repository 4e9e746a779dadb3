/*
 * Carries only an input type for an OTP prompt that has no seed data. Both the regular and the
 * on-boarding paths copy that type onto the action, but only the regular path then asks the
 * handler for new input.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class NoSeed : IOtpSeed
{
    private string inputType;

    public NoSeed(string inputType)
    {
        this.inputType = inputType;
    }

    public async Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.InputType = inputType;
        await handler.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        action.InputType = inputType;
    }
}
