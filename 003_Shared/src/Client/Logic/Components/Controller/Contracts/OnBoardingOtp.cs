using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The OTP of an on-boarding login; State carries the RADIUS challenge state when there is one.
/// </summary>
public class OnBoardingOtp
{
    [JsonPropertyName("otp")]
    public string? Otp { get; init; }

    [JsonPropertyName("state")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? State { get; init; }
}
