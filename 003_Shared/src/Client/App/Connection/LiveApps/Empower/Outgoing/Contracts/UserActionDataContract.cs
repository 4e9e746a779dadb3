/*
 * JSON item of ConnectedDataContract.UserActions. It is built with an object initializer for the
 * common fields, and the kind-specific ones can be assigned afterwards.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// One user action as shown in the connected view; the set-only fields depend on the action kind.
/// </summary>
public class UserActionDataContract
{
    [JsonPropertyName("id")] public string? Id { get; init; }

    [JsonPropertyName("type")] public string? Type { get; init; }

    [JsonPropertyName("message")] public string? Message { get; init; }

    [JsonPropertyName("source")] public string? Source { get; init; }

    [JsonPropertyName("error")] public ErrorContract? Error { get; init; }

    [JsonPropertyName("processing")] public bool Processing { get; init; }

    [JsonPropertyName("dismissable")] public bool Dismissable { get; init; }

    [JsonPropertyName("success")] public bool Success { get; init; }

    [JsonPropertyName("initializing")] public bool Initializing { get; init; }

    [JsonPropertyName("show")] public bool Show { get; init; }

    /// <summary>
    /// NotSupported, ProviderName, IsRenewal, Barcode, Secret, OtpUrl, InputType and ExpirationDays
    /// have public setters. The remaining properties, GroupIds included, are init-only and fixed
    /// after construction.
    /// </summary>
    [JsonPropertyName("notSupported")] public bool NotSupported { get; set; }

    [JsonPropertyName("groupIds")] public List<string>? GroupIds { get; init; }

    [JsonPropertyName("providerName")] public string? ProviderName { get; set; }

    [JsonPropertyName("isRenewal")] public bool IsRenewal { get; set; }

    /// <summary>
    /// Barcode, Secret, OtpUrl and InputType match MfaContract's OTP fields under different JSON
    /// names: barcode versus otpBarcode, secret versus otpSecret, otpUrl versus otpAuthUrl.
    /// </summary>
    [JsonPropertyName("barcode")] public string? Barcode { get; set; }

    [JsonPropertyName("secret")] public string? Secret { get; set; }

    [JsonPropertyName("otpUrl")] public string? OtpUrl { get; set; }

    [JsonPropertyName("inputType")] public string? InputType { get; set; }

    /// <summary>
    /// Sent as a string, not a number, so the UI receives quoted text.
    /// </summary>
    [JsonPropertyName("expirationDays")] public string? ExpirationDays { get; set; }
}
