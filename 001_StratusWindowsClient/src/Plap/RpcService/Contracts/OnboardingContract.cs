/*
 * JSON body that carries an onboarding secret under "onboardingSecret".
 */
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.Plap.RpcService.Contracts;

public class OnboardingContract
{
    [JsonPropertyName("onboardingSecret")]
    public string OnboardingSecret { get; set; }
}
