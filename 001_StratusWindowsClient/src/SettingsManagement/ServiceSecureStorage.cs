/*
 * Secure storage for the service, which keeps profiles under the service profile path, holds one
 * shared credential record and keeps no profile configurations.
 */
using Shared.Cryptography.Interfaces.Certificate;
using Shared.Client.Tokens;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.SettingsManagement;

public class ServiceSecureStorage(ICertificateManager certificateManager, Keychain keychain
    ) : SecureStorage(certificateManager, keychain, 
        ProgramPaths.GetLocalServiceProfilePath())
{
    /// <summary>
    /// Each profile id is replaced by the same key, so fetch, store and remove all act on one
    /// credential entry.
    /// </summary>
    public override Task<Credentials?> FetchCredentialsAsync(string profileId) =>  base.FetchCredentialsAsync(string.Empty);

    public override Task StoreCredentialsAsync(Credentials credentials, string profileId) => base.StoreCredentialsAsync(credentials, string.Empty);

    public override Task RemoveCredentialsAsync(string profileId) => base.RemoveCredentialsAsync(string.Empty);
    
    /// <summary>
    /// Configurations are never stored here, so this always yields an empty list.
    /// </summary>
    public override Task<List<(string? ConfiguringCollectiveIdentifier, string Data)>>  GetAndDeleteProfileConfigurationsAsync() => Task.FromResult<List<(string, string)>>([]);

    public override Task StoreProfileConfigurationAsync(string configuringCollectiveIdentifier, string data) => 
        Task.CompletedTask;
}
