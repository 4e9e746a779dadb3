/*
 * OTP setup request. UserPassword is omitted from the JSON when null, and ProviderId is always
 * written.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpInitializeRequestContract
{
    [JsonPropertyName("userPassword")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? UserPassword { get; set; }

    [JsonPropertyName("providerId")]
    public string ProviderId { get; set; } = "";
}
