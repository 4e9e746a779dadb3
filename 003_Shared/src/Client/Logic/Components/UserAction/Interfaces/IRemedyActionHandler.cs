/*
 * Remedy operations used by user actions. It validates an entered password, returning success plus
 * an optional error, and validates an OTP with a cancellation check. It creates OTP seeds for
 * step-up and onboarding, validates an onboarding OTP into a post-authentication response, looks
 * up a provider by id and resets the connection. Nullable returns mark results that may be absent.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

public interface IRemedyActionHandler
{
    Task<(bool result, Ui.Types.ErrorMessage? errorMessage)> ValidateEnterPasswordAsync(EnterPasswordInfo info);
    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);
    Task<(bool result, IOtpSeed? seed)> InitializeOtpSeedAsync(IdentityProvider identityProvider, Guid providerId);
    Task<ProviderNameObject?> FetchIdentityProviderByIdAsync(Guid id);
    Task<IOtpSeed?> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider);
    Task<Controller.Types.PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);
    void ResetConnection();
}
