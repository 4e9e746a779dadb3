/*
 * Authentication error body that adds a failure type, empty when absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class AuthenticationErrorContract : RestErrorContract
{
    [JsonPropertyName("failureType")]
    public string FailureType { get; set; } = "";        
}
