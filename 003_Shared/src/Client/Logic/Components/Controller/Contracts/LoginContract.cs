using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Body of POST /authentication/ (and the on-boarding OTP calls). Each identity provider fills the
/// fields it signs in with; unset fields are left out of the JSON.
/// </summary>
public class LoginContract
{
    [JsonPropertyName("providerName")]
    public string? ProviderName { get; init; }

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("hostname")]
    public string? Hostname { get; init; }

    [JsonPropertyName("username")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Username { get; init; }

    [JsonPropertyName("password")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Password { get; init; }

    [JsonPropertyName("samlResponse")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SAMLResponse { get; init; }

    [JsonPropertyName("idToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IdToken { get; init; }

    [JsonPropertyName("accessToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccessToken { get; init; }

    [JsonPropertyName("signedData")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SignedData? SignedData { get; init; }

    [JsonPropertyName("onBoardingCookie")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OnBoardingCookie { get; set; }

    [JsonPropertyName("otp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OnBoardingOtp? Otp { get; set; }

    /// <summary>
    /// Secrets (password, tokens, SAML response, OTP) are left out of logs.
    /// </summary>
    public override string ToString() =>
        $"ProviderName: {ProviderName}, Username: {Username}, DeviceId: {DeviceId}, Platform: {Platform}, Hostname: {Hostname}";
}
