/*
 * Holds the PLAP client's credentials in memory only, one set at a time, and ignores applianceId
 * in every method.
 */
using System.Threading.Tasks;
using Shared.Client.Tokens;
using Shared.Cryptography.Interfaces.Certificate;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Plap.Configuration;

public class PlapSecureStorage : SecureStorage
{
    private static readonly Credentials NullCredentials = new("", "");

    private Credentials _credentials = NullCredentials;

    public PlapSecureStorage(ICertificateManager certificateManager, Keychain keychain)
        : base(certificateManager, keychain)
    {
    }

    public override Task<bool> HasCredentialsAsync(string applianceId)
    {
        return Task.FromResult(_credentials != null && !_credentials.IsNullOrEmpty());
    }

    /// <summary>
    /// The stored credentials are handed out once: after a fetch the field is reset to the shared
    /// placeholder. A second fetch without a new store therefore returns the placeholder, and
    /// HasCredentialsAsync then follows the placeholder's IsNullOrEmpty result.
    /// </summary>
    public override Task<Credentials> FetchCredentialsAsync(string applianceId)
    {
        var tmp = _credentials;
        _credentials = NullCredentials;
        return Task.FromResult(tmp);
    }

    public override Task StoreCredentialsAsync(Credentials credentials, string applianceId)
    {
        _credentials = credentials;
        return Task.CompletedTask;
    }

    public override Task RemoveCredentialsAsync(string applianceId)
    {
        _credentials = NullCredentials;
        return Task.CompletedTask;
    }
}
