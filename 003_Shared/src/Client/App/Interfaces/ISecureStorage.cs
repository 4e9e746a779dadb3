/*
 * Contract for stored credentials, tokens, cookies, certificates and profiles, keyed by profile
 * id, hostname, distinguished name or key depending on the item. Implementations must supply all
 * members except three: HasCredentialsAsync is built on FetchCredentialsAsync,
 * HasCertificatePinDialogue returns false, and SaveFromBlobAsync completes without doing anything.
 */
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface ISecureStorage
{
    /// <summary>
    /// True only when the fetch returns credentials that are neither null nor empty by
    /// IsNullOrEmpty, so stored but blank credentials count as absent.
    /// </summary>
    public async Task<bool> HasCredentialsAsync(string profileId)
    {
        Credentials? credentials = await FetchCredentialsAsync(profileId).ConfigureAwait(false);
        return credentials != null && !credentials.IsNullOrEmpty();
    }


    Task StoreCredentialsAsync(Credentials credentials, string profileId);

    Task<Credentials?> FetchCredentialsAsync(string? profileId);

    Task RemoveCredentialsAsync(string? profileId);

    Task<string?> FetchOidcRefreshTokenAsync(string id);

    Task StoreOidcRefreshTokenAsync(string id, string data);

    Task RemoveOidcRefreshTokenAsync(string id);

    Task StoreOnBoardingCookieAsync(string key, string value);

    Task<string?> FetchOnBoardingCookieAsync(string key);

    Task StoreCaCertificateAsync(string hostname, string base64EncodedCaCertificate);

    Task<string?> FetchCaCertificateAsync(string hostname, bool useSystemStore);

    /// <summary>
    /// Next CA certificates sit in a separate slot per hostname from the one read by
    /// FetchCaCertificateAsync.
    /// </summary>
    Task StoreNextCaCertificateAsync(string hostname, string base64EncodedCaCertificate);

    Task<string?> FetchNextCaCertificateAsync(string hostname);

    Task MigrateNextCaCertificateAsync(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

    bool HasCertificatePinDialogue => false;
    Task StoreClientCertificateAsync(string distinguishedName, string base64EncodedPkcs12);

    Task<string?> FetchClientCertificateAsync(string distinguishedName);

    Task RemoveClientCertificateAsync(string distinguishedName);

    /// <summary>
    /// Certificates the user can sign in with, read from the platform certificate store.
    /// </summary>
    Task<List<SecureCertificate>> FetchAuthenticationCertificatesAsync();

    Task<List<string>> FetchProfileIdsAsync();

    Task StoreProfileAsync(string? id, string data);

    Task<string?> LoadProfileAsync(string id);

    Task RemoveProfileAsync(string id);

    Task StoreProfileConfigurationAsync(string? configuringCollectiveIdentifier, string data);

    /// <summary>
    /// Each entry pairs the collective identifier, which may be null, with the data given to
    /// StoreProfileConfigurationAsync.
    /// </summary>
    Task<List<(string? ConfiguringCollectiveIdentifier, string Data)>> GetAndDeleteProfileConfigurationsAsync();
    event Action? OnReload;

    Task SaveFromBlobAsync(string blob)
    {
        return Task.CompletedTask;
    }

    Task WipeAsync();
}
