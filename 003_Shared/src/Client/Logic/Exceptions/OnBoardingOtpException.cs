/*
 * Exception without a message whose settable OtpMessage and Username stay null until assigned.
 */
namespace Shared.Client.Logic.Exceptions;

public class OnBoardingOtpException : Exception
{
    public string? OtpMessage { get; set; }

    public string? Username { get; set; }

    public OnBoardingOtpException()
    {
    }
}
