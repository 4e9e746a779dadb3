using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// The controller calls used while signing in.
/// </summary>
public interface IControllerLoginApi : IDisposable
{
    bool IsControllerInitialized();
    /// <summary>
    /// Returns the provider, plus the CA certificate fetched from the controller and the fingerprint
    /// it matched, for the caller to keep.
    /// </summary>
    Task<(IdentityProvider IdentityProvider, string? ControllerCertificate, string? ControllerCaFingerprint)> InitializeControllerAsync(ControllerUrl controllerUrl, string caFingerprint, string? identityProviderName, string? nextCaFingerprint);
    Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);
    /// <summary>
    /// Logs in with an onboarding passcode; isCanceled is polled so the caller can stop waiting.
    /// </summary>
    Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);
    Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync();
    void CleanUp();
    /// <summary>
    /// Looks up a provider by the name of its certificate provider.
    /// </summary>
    Task<ProviderNameObject> GetProviderDetailsAsync(string certificateProviderName);
}
