using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Body of a 412 on sign-in: the device is not on-boarded yet. OtpRequired asks for an OTP; the
/// message to show with it comes in OtpMessage.
/// </summary>
public class OnBoardingRestErrorContract : RestErrorContract
{
    [JsonPropertyName("otpRequired")]
    public bool OtpRequired { get; set; }

    [JsonPropertyName("otpMessage")]
    public string? OtpMessage { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }
}
