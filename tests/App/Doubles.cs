/*
 * In-memory doubles that let the client logic run without the platform: settings kept as plain
 * properties, secure storage as one dictionary of prefixed keys, and a byte channel over a stream.
 * MemorySettings serves as both the settings manager and the configurator manager.
 * MemorySecureStorage keeps every stored kind in the same dictionary under its own key prefix.
 * StreamCommunication passes raw bytes over one end of a stream pair. NoDriverCommunicationFactory
 * throws, so any attempt to reach a VPN driver fails the test.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Base.Stream.Interfaces;
using Shared.Client;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Service.Interfaces;

namespace Tests.App;

/// <summary>
/// In-memory stand-in for the platform settings store (registry on Windows), serving as both the
/// settings manager and the configurator manager, as the Windows service settings manager does.
/// </summary>
internal class MemorySettings : ISettingsManager, IConfiguratorManager
{
    /// <summary>
    /// The default timeouts are always used; there is no setter.
    /// </summary>
    public TimeoutSettings TimeoutSettings => TimeoutSettings.DefaultTimeouts;
    public Uri? ControllerUrl { get; set; }
    public string? PreferredAuthenticationCertificateName { get; set; }
    public string? ScriptsPath => null;
    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool HasPendingVersionUpdate { get; set; }
    public bool HasUserApproval { get; set; }
    public string? Profile { get; set; }
    public IReadOnlyList<string>? ProfilesControlledByAdminCollectives { get; set; }
    /// <summary>
    /// Changed only by StoreCredentialsAsync and RemoveCredentialsAsync, and read back through
    /// GetCredentialsAsync.
    /// </summary>
    public Credentials? Credentials { get; private set; }
    /// <summary>
    /// Only Profile is cleared; every other setting survives a wipe.
    /// </summary>
    public void Wipe() => Profile = null;
    public Task ReloadConfigurationAsync() => Task.CompletedTask;
    public Task RemoveControllerUrlAsync() { ControllerUrl = null; return Task.CompletedTask; }
    public Task RemoveProfilesControlledByAdminCollectivesAsync() { ProfilesControlledByAdminCollectives = null; return Task.CompletedTask; }
    public Task RemoveCredentialsAsync() { Credentials = null; return Task.CompletedTask; }
    /// <summary>
    /// A no-op here: CA certificates live in MemorySecureStorage, which this does not touch.
    /// </summary>
    public Task RemoveCaCertAsync(string? hostname) => Task.CompletedTask;
    public Task RemoveAuthenticationCertificateNameAsync() { PreferredAuthenticationCertificateName = null; return Task.CompletedTask; }
    public Task StoreCredentialsAsync(Credentials credentials) { Credentials = credentials; return Task.CompletedTask; }
    /// <summary>
    /// Nothing is stored; the result is null whatever path or password is given.
    /// </summary>
    public Task<string?> StoreAuthenticationCertAsync(string? path, string? password) => Task.FromResult<string?>(null);
    public Task<Credentials?> GetCredentialsAsync() => Task.FromResult(Credentials);
    public Task<SecureCertificate?> GetAuthenticationCertAsync() => Task.FromResult<SecureCertificate?>(null);
}

/// <summary>
/// In-memory stand-in for the platform secure storage (DPAPI / keychain).
/// </summary>
internal class MemorySecureStorage : ISecureStorage
{
    /// <summary>
    /// One dictionary holds all kinds, each under a prefix such as "oidc:" or "ca:", so the same id
    /// can be used for two kinds without a clash.
    /// </summary>
    private readonly Dictionary<string, string?> _values = [];
    /// <summary>
    /// Entries are kept in the order stored, duplicates included, until
    /// GetAndDeleteProfileConfigurationsAsync takes them.
    /// </summary>
    private readonly List<(string?, string)> _profileConfigurations = [];

    /// <summary>
    /// Raised only by WipeAsync.
    /// </summary>
    public event Action? OnReload;

    private Task Set(string key, string? value) { _values[key] = value; return Task.CompletedTask; }
    /// <summary>
    /// A missing key gives null.
    /// </summary>
    private Task<string?> Get(string key) => Task.FromResult(_values.GetValueOrDefault(key));
    private Task Remove(string key) { _values.Remove(key); return Task.CompletedTask; }

    /// <summary>
    /// Storing credentials throws and fetching always gives null, so the "cred:" key that
    /// RemoveCredentialsAsync deletes is never set.
    /// </summary>
    public Task StoreCredentialsAsync(Credentials credentials, string profileId) => throw new NotSupportedException();
    public Task<Credentials?> FetchCredentialsAsync(string? profileId) => Task.FromResult<Credentials?>(null);
    public Task RemoveCredentialsAsync(string? profileId) => Remove("cred:" + profileId);
    public Task<string?> FetchOidcRefreshTokenAsync(string id) => Get("oidc:" + id);
    public Task StoreOidcRefreshTokenAsync(string id, string data) => Set("oidc:" + id, data);
    public Task RemoveOidcRefreshTokenAsync(string id) => Remove("oidc:" + id);
    public Task StoreOnBoardingCookieAsync(string key, string value) => Set("cookie:" + key, value);
    public Task<string?> FetchOnBoardingCookieAsync(string key) => Get("cookie:" + key);
    public Task StoreCaCertificateAsync(string hostname, string certificate) => Set("ca:" + hostname, certificate);
    /// <summary>
    /// useSystemStore is ignored; only the pinned value under "ca:" is returned.
    /// </summary>
    public Task<string?> FetchCaCertificateAsync(string hostname, bool useSystemStore) => Get("ca:" + hostname);
    public Task StoreNextCaCertificateAsync(string hostname, string certificate) => Set("nextca:" + hostname, certificate);
    public Task<string?> FetchNextCaCertificateAsync(string hostname) => Get("nextca:" + hostname);
    /// <summary>
    /// A no-op: nothing moves, and the next CA stays under its "nextca:" key.
    /// </summary>
    public Task MigrateNextCaCertificateAsync(string hostname, string previousPrefix, string nextPrefix) => Task.CompletedTask;
    public Task StoreClientCertificateAsync(string distinguishedName, string pkcs12) => Set("cert:" + distinguishedName, pkcs12);
    public Task<string?> FetchClientCertificateAsync(string distinguishedName) => Get("cert:" + distinguishedName);
    public Task RemoveClientCertificateAsync(string distinguishedName) => Remove("cert:" + distinguishedName);
    public Task<List<SecureCertificate>> FetchAuthenticationCertificatesAsync() => Task.FromResult(new List<SecureCertificate>());
    /// <summary>
    /// Profile keys have their prefix cut, so "profile:test" lists as "test". Order follows
    /// dictionary enumeration.
    /// </summary>
    public Task<List<string>> FetchProfileIdsAsync() =>
        Task.FromResult(_values.Keys.Where(k => k.StartsWith("profile:", StringComparison.Ordinal)).Select(k => k["profile:".Length..]).ToList());
    /// <summary>
    /// A null id is stored under the bare "profile:" key and then lists as an empty id.
    /// </summary>
    public Task StoreProfileAsync(string? id, string data) => Set("profile:" + id, data);
    public Task<string?> LoadProfileAsync(string id) => Get("profile:" + id);
    public Task RemoveProfileAsync(string id) => Remove("profile:" + id);
    public Task StoreProfileConfigurationAsync(string? identifier, string data) { _profileConfigurations.Add((identifier, data)); return Task.CompletedTask; }
    public Task<List<(string? ConfiguringCollectiveIdentifier, string Data)>> GetAndDeleteProfileConfigurationsAsync()
    {
        // The list is copied before clearing, so each stored configuration is returned once and a
        // second call gets an empty list.
        var result = _profileConfigurations.ToList();
        _profileConfigurations.Clear();
        return Task.FromResult(result);
    }
    /// <summary>
    /// Profile configurations are not cleared here; OnReload fires after the values are gone.
    /// </summary>
    public Task WipeAsync() { _values.Clear(); OnReload?.Invoke(); return Task.CompletedTask; }

    /// <summary>
    /// Stores a credential profile for the controller with its CA already pinned, so that no
    /// certificate is fetched.
    /// </summary>
    public void StoreProfileWithPinnedCa(Uri controllerUrl)
    {
        // The profile is named "test", has no SPA settings and uses a credential provider named
        // "local".
        var profile = new Profile("test", new ControllerUrl(controllerUrl, null), null!, new CredentialProvider("local", false, new Credentials()));
        // It is stored under the profile's own ExtractedId. The in-memory tasks are already
        // complete, so they need no await.
        StoreProfileAsync(profile.ExtractedId, profile.ToJsonString());
        using var caKey = ECDsa.Create();
        // A self-signed ECDSA certificate valid for one day. Only its DER bytes, base64-encoded,
        // are kept, under the host without port, which is the key FetchCaCertificateAsync looks
        // up.
        var ca = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        StoreCaCertificateAsync(controllerUrl.Host, Convert.ToBase64String(ca.RawData));
    }
}

/// <summary>
/// Stand-in for the VPN driver transport (named pipe on Windows); these tests never start a session.
/// </summary>
internal class NoDriverCommunicationFactory : ITextCommunicationFactory
{
    public ITextMessageCommunication Create() => throw new NotSupportedException("No VPN driver in these tests.");
}

/// <summary>
/// Byte channel over one end of a stream pair, in place of the Windows pipe connection.
/// </summary>
internal class StreamCommunication(Stream stream) : ICommunication
{
    /// <summary>
    /// Each write is flushed so the other end of the pair sees it at once.
    /// </summary>
    public void Send(byte[] data) { stream.Write(data); stream.Flush(); }
    public async Task SendAsync(byte[] data) { await stream.WriteAsync(data); await stream.FlushAsync(); }
    /// <summary>
    /// Blocks on ReadAsync; extraTimeout is ignored.
    /// </summary>
    public byte[] Read(int extraTimeout = 0) => ReadAsync().GetAwaiter().GetResult();
    public async Task<byte[]> ReadAsync()
    {
        // At most 4096 bytes come back per call, so a longer message arrives over several reads.
        var buffer = new byte[4096];
        var count = await stream.ReadAsync(buffer);
        // A zero-byte read means the other end closed, and is reported as an IOException.
        if (count == 0)
        {
            throw new IOException("Stream closed.");
        }

        // Only the filled bytes are returned, as a new array.
        return buffer[..count];
    }
    /// <summary>
    /// A no-op: the stream pair is already connected, and the address is ignored.
    /// </summary>
    public Task ConnectAsync(string? ipAddress = null) => Task.CompletedTask;
    public void Dispose() => stream.Dispose();
}
