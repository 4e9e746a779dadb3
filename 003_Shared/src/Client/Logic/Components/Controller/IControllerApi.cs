/*
 * Extends remedy handling and both certificate fetchers with controller initialization from a URL
 * and a CA certificate, an IsInitialized flag and a CleanUp method. It also looks up identity
 * providers by name and runs async updates of the claims token, the entitlement tokens, the VPN
 * certificate and the next CA certificate.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

public interface IControllerApi : IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
{
    bool IsInitialized { get; }

    void CleanUp();

    Task InitializeAsync(ControllerUrl controllerUrl, string caCertificate);

    Task<ProviderNameObject> FetchIdentityProviderByNameAsync(string name);
    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);
    Task<AuthorizationData> UpdateEntitlementTokensAsync();

    Task<bool> UpdateVpnCertificateAsync();
    Task<bool> MigrateNextCaCertificateAsync();
}
