/*
 * Defines the client-side certificate contract: fetching the controller's CA certificate and its
 * next CA certificate, obtaining the VPN client certificate, and raising an event when either one
 * changes. The fetchers and the secure storage are passed in on each call, so each retrieval can
 * use its own source and store.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void VpnCertificateInfoUpdated();

public delegate void CaCertificateInfoUpdated();

/// <summary>
/// NoUpdate is the zero value, so a default-initialized CertificationForceUpdate requests no forced
/// update.
/// </summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    NextCaCert,
    VpnCert
}

public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    event CaCertificateInfoUpdated OnCaCertificateUpdated;

    /// <summary>
    /// CaCertificate can be set through the interface, while VpnCertificate is read-only, so only
    /// an implementation can change it.
    /// </summary>
    string CaCertificate { get; set; }
    string VpnCertificate { get; }
    CertificationForceUpdate CertificationForceUpdate { get; set; }
    SpaConfig GetSpa(EntitlementToken entitlementToken);

    void CleanLoginTokens();
    Task<string> RetrieveCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);
    Task RetrieveNextCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);
    Task<bool> RetrieveVpnCertificateAsync(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);
    Task RemoveClientCertificateAsync(ControllerUrl controllerUrl);
}
