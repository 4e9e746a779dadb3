/*
 * Disposable low-level controller client. Besides ConnectAsync and ResetConnection, it obtains and
 * refreshes claims tokens and authorizes them into entitlement data. It also runs OTP onboarding
 * and OTP or password step-ups, signs VPN public keys, fetches CA certificates and identity
 * providers, downloads device scripts, uploads logs and logs out. Most calls take the caller's
 * current ClaimsToken as an argument, so the caller holds the token and passes it in.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

public interface IControllerFetcher : IDisposable
{
    Task ConnectAsync();

    /// <summary>
    /// claimsToken and onBoardingCookie are nullable, unlike the provider and device info.
    /// </summary>
    Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie);
    Task<ClaimsToken> RefreshClaimsTokenAsync(ClaimsToken claimsToken);
    /// <summary>
    /// deviceClaimsToken defaults to null, so authorization can be called with the claims token
    /// alone.
    /// </summary>
    Task<AuthorizationData> AuthorizeAsync(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken = null);
    Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo);
    Task<IOtpSeed> InitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId, string password);
    /// <summary>
    /// extraTimeout is optional and defaults to 0.
    /// </summary>
    Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout = 0);
    Task<ClaimsToken> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken claimsToken, OtpRequestInformation info);
    Task<ClaimsToken> GetEnterPasswordClaimsTokenAsync(ClaimsToken claimsToken, EnterPasswordInfo info);
    Task<string> SignVpnCertificateAsync(ClaimsToken claimsToken, string publicKey);
    Task<string> GetCaCertificateAsync();
    Task<string> GetNextCaCertificateAsync(ClaimsToken claimsToken);

    Task<ProviderNameObject> GetProviderByNameAsync(string name);
    Task<ProviderNameObject> GetProviderByIdAsync(Guid id);

    /// <summary>
    /// Takes a sequence of script keys as strings and returns a list of script file contracts.
    /// </summary>
    Task<List<DeviceScriptFileContract>> DownloadScriptsAsync(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);

    Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string hostname);

    void ResetConnection();

    Task LogOutAsync(ClaimsToken claimsToken);
}
