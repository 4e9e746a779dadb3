/*
 * Init-only JSON block under LoginDataContract.Mfa. Its barcode, secret, URL and input-type
 * strings have counterparts in UserActionDataContract under other JSON names.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Onboarding OTP data of the login view.
/// </summary>
public class MfaContract
{
    [JsonPropertyName("otpBarcode")] public string? OtpBarcode { get; init; }

    [JsonPropertyName("otpMessage")] public string? OtpMessage { get; init; }

    [JsonPropertyName("otpSecret")] public string? OtpSecret { get; init; }

    [JsonPropertyName("otpAuthUrl")] public string? OtpAuthUrl { get; init; }

    [JsonPropertyName("inputType")] public string? InputType { get; init; }

    [JsonPropertyName("notSupported")] public bool NotSupported { get; init; }
}
