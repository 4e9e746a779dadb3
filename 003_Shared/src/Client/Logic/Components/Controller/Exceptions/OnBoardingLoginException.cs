namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The on-boarding OTP came too late: the first sign-in step has expired and must be repeated.
/// </summary>
public class OnBoardingLoginException : Exception
{
    public OnBoardingLoginException() : base("The initial authentication of the on-boarding has expired.")
    {
    }
}
