using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Names under which on-boarding cookies are kept in secure storage. A key is
/// "onboarding-&lt;CA thumbprint&gt;-&lt;user key&gt;-&lt;device id&gt;", so a CA rollover can
/// move all cookies of a collective by swapping the prefix.
/// </summary>
public static class ControllerOnBoarding
{
    /// <summary>
    /// The part of every cookie key that depends on the controller's CA certificate (base64 DER).
    /// Lower case, since secure storage lower-cases its keys.
    /// </summary>
    public static string GetOnBoardingPrefix(string caCertificate) =>
        "onboarding-" + caCertificate.GetSha256ThumbprintLower() + "-";

    /// <summary>
    /// Key for the provider's current user; null when the provider cannot name the user yet or no
    /// CA certificate is known.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, IdentityProvider? provider, DeviceInfo deviceInfo) =>
        DistinguishedOnBoardingCookieKey(caCertificate, provider?.CreateDistinguishedOnBoardingCookieKey(), deviceInfo);

    /// <summary>
    /// Key for a user key (e.g. "provider-username"); null when the user key or the CA certificate
    /// is missing.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, string? userKey, DeviceInfo deviceInfo)
    {
        if (string.IsNullOrEmpty(caCertificate) || string.IsNullOrEmpty(userKey))
        {
            return null;
        }

        return GetOnBoardingPrefix(caCertificate) + userKey + "-" + deviceInfo?.DeviceId;
    }
}
