/*
 * Five login states; Setup is first, hence the default value.
 */
namespace Shared.Client.Logic.Components.Login.Handler;

public enum LoginState
{
    Setup,
    NeedsProcessing,
    Login,
    OnBoardingOtp,
    LoggingIn
}
