/*
 * Defines the JSON shape of the login status sent to the UI, with property names fixed in camel
 * case by attributes.
 */
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.Plap.RpcService.Contracts;

public class LoginContract
{
    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("waitingMessage")]
    public string WaitingMessage { get; set; }

    [JsonPropertyName("error")]
    public string Error { get; set; }

    [JsonPropertyName("onboardingSecret")]
    public string OnboardingSecret { get; set; }

    [JsonPropertyName("onboardingImage")]
    public string OnboardingImage { get; set; }

    [JsonPropertyName("onboardingMessage")]
    public string OnboardingMessage { get; set; }
}
