/*
 * Base for OTP seeds that carry a timeout. The setter is protected, so only derived classes, such
 * as PushOtp and RadiusChallenge in their constructors, assign it.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;


public abstract class OtpSeedWithTimeout : IOtpSeed
{
    public int Timeout { get; protected set; }
    
    public abstract Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler);
    public abstract void DefaultActionData(OnBoardingOtpAction action);
}
