using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography.Interfaces.Certificate;
using Shared.Debug;
using Shared.Extensions;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.SettingsManagement.DpApi;
using CertificateManager = Shared.Cryptography.CertificateManager;

namespace Stratus.WindowsClient.SettingsManagement;

/// <summary>
/// SecureStorage hands a public interface for profile secure storage and authentication.
/// </summary>
/// <remarks>
/// See <see cref="ISecureStorage"/> for more details.
/// </remarks>
/// <seealso cref="ISecureStorage"/>
/// <seealso cref="IReadCertificate"/>
/// <seealso cref="IRemoveCertificate"/>
/// <seealso cref="IStoreCertificate"/>
/// <seealso cref="ICertificateManager"/>
public class SecureStorage : ISecureStorage, ISignableSecureCertificate
{
    /// <summary>
    /// The certificate manager is supplied by the caller, so this class does not dispose it.
    /// </summary>
    [field: System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed")] private ICertificateManager CertManager { get; set; }

    /// <summary>
    /// The keychain is supplied by the caller and shared with other users, so this class does not
    /// dispose it.
    /// </summary>
    [field: System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed")] private Keychain Keychain { get; set; }

    private const string UseLocalComputerCertificateStoreKey = "UseLocalComputerCertificateStore";
    /// <summary>
    /// Fixed entropy used by older stored passwords; kept so those passwords can still be decrypted
    /// and re-encrypted with the per-profile entropy.
    /// </summary>
    private static readonly byte[] _legacyCredentialsEntropy = Convert.FromBase64String("NjMJGJ18F19mh7Q6xHD6b5lhNjF=");

    /// <summary>
    /// DpApi backed storage for profiles.
    /// </summary>
    private readonly DpApiKeychain<ProfilesDataContract> _profileStorage;

    /// <summary>
    /// DpApi backed storage for profile authenticator management.
    /// </summary>
    private readonly DpApiKeychain<ProfileConfigurationsContract> _profileConfigurationsStorage;

    /// <summary>
    /// DpApi backed storage for OIDC refresh token management. Tokens are encrypted with DpApi.
    /// </summary>
    private readonly DpApiKeychain<RefreshTokensContract> _refreshTokenStorage;

    /// <summary>
    /// Null if the runtime cannot map the name, in which case CSP-based signing returns an empty
    /// array instead of a signature.
    /// </summary>
    private static readonly string? SHA512OID = CryptoConfig.MapNameToOID("SHA512");

    /// <summary>
    /// Crytographic providers names known to support SHA512 in MSCAPI
    /// </summary>
    private static readonly HashSet<string> CryptographicProvidersWithSHA512Support =
    [
        "Microsoft Enhanced RSA and AES Cryptographic Provider",
        "Microsoft Base Smart Card Crypto Provider"
    ];

    /// <summary>
    /// Constructor which assigns the ICertificateManager and the <see cref="Keychain"/>.
    /// </summary>
    /// <param name="certificateManager">ICertificateManager.</param>
    /// <param name="keychain">Keychain.</param>
    /// <param name="profileStorage">Used by the instantiating classes (Service Module) to define a different profile path than the default.</param>
    public SecureStorage(ICertificateManager certificateManager, Keychain keychain,
        string? profileStorage = null)
    {
        CertManager = certificateManager;
        Keychain = keychain;

        // A caller-supplied path replaces only the profile file; configurations and refresh tokens
        // always use the default paths.
        _profileStorage = new DpApiKeychain<ProfilesDataContract>(profileStorage ?? ProgramPaths.GetLocalProfilePath());
        _profileConfigurationsStorage = new DpApiKeychain<ProfileConfigurationsContract>(ProgramPaths.GetLocalProfileConfigurationsPath());
        _refreshTokenStorage = new DpApiKeychain<RefreshTokensContract>(ProgramPaths.GetRefreshTokensPath());
    }

    /// <summary>
    /// Fetches local client certificates used for authentication
    /// </summary>
    /// <returns>Encapsulated client certificate information</returns>
    public Task<List<SecureCertificate>> FetchAuthenticationCertificatesAsync() =>
        FetchAuthenticationCertificatesAsync(UseLocalComputerCertificateStore);

    /// <summary>
    /// Fetches local client certificates used for authentication
    /// </summary>
    /// <returns>Encapsulated client certificate information</returns>
    public Task<List<SecureCertificate>> FetchAuthenticationCertificatesAsync(bool useLocalComputerCertificateStore) => Task.Run(() =>
    {
        List<X509Certificate2> foundCertificates = CertManager.FindAuthenticationCertificates(useLocalComputerCertificateStore);
        return foundCertificates
            .Select(cert => new SecureCertificate(this)
            {
                Name = cert.GetNameInfo(X509NameType.SimpleName, false),
                Id = cert.Thumbprint,
                Issuer = cert.Issuer,
                SubjectAlternativeNames = CertificateManager.GetSubjectAlternativeNames(cert),
                Purpose = CertificateManager.GetPurpose(cert),
                ValidFrom = cert.NotBefore,
                ValidTo = cert.NotAfter,
                Template = CertificateManager.GetTemplate(cert)
            })
            .ToList();
    });

    /// <summary>
    /// Fetch an OIDC refresh token from storage.
    /// The refresh token will was encrypted with the OS' built-in encryption service. (DpApi)
    /// </summary>
    public Task<string?> FetchOidcRefreshTokenAsync(string? id)
    {
        // A null id yields a completed null result without touching storage, so callers can treat
        // it like a missing token.
        if (id is null)
        {
            Log.Info("Unable to fetch OIDC refresh token with null ID.");
            return Task.FromResult<string?>(null);
        }
        return Task.Run(() => _refreshTokenStorage.Get(id));
    }

    /// <summary>
    /// Store an OIDC refresh token to storage.
    /// The refresh token will was encrypted with the OS' built-in encryption service. (DpApi)
    /// </summary>
    public Task StoreOidcRefreshTokenAsync(string id, string data) => Task.Run(() => _refreshTokenStorage.Store(id, data));

    /// <summary>
    /// Remove a OIDC refresh token from storage.
    /// </summary>
    public Task RemoveOidcRefreshTokenAsync(string id) => Task.Run(() => _refreshTokenStorage.Remove(id));

    /// <summary>
    /// Store a OnBoarding cookie i.e the seed value. the data is stored non-encrypted in the local machine folder
    /// </summary>
    public Task StoreOnBoardingCookieAsync(string key, string value) => Task.Run(() => Keychain.StoreCustomValue(key.ToLower(), value));

    /// <summary>
    /// Fetch a OnBoarding cookie i.e the seed value
    /// </summary>
    /// <returns>The value or null if not found</returns>
    public Task<string?> FetchOnBoardingCookieAsync(string key) => Task.Run(() => Keychain.GetCustomValue(key.ToLower()));

    /// <summary>
    /// HardwarePin is always true here; PinRequired is false when no CNG RSA key is found for the
    /// certificate.
    /// </summary>
    public SmartCardProperties GetSmartCardProperties(SecureCertificate certificate)
    {
        RSACng? cng = GetCng(certificate);
        if (cng == null)
        {
            return new SmartCardProperties { PinRequired = false, HardwarePin = true };
        }
        return new SmartCardProperties { PinRequired = RequirePinCng(cng), HardwarePin = true };
    }

    /// <summary>
    /// Returns null when the certificate has no CNG RSA private key, so callers cannot tell a
    /// missing certificate from a non-CNG key.
    /// </summary>
    public byte[]? SignSecureCertificateDataUsingPin(SecureCertificate certificate, byte[] dataToSign, System.Security.SecureString pin)
    {
        RSACng? cng = GetCng(certificate);
        if (cng == null)
        {
            return null;
        }
        // The PIN is passed as UTF-16 bytes and set on the key before signing, so the provider
        // does not prompt for it.
        CngProperty cngProperty = new("SmartCardPin", pin.ToByteArray(Encoding.Unicode), CngPropertyOptions.None);
        cng.Key.SetProperty(cngProperty);
        return cng.SignData(dataToSign, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Looks the certificate up again by thumbprint in the currently selected store, so a store
    /// switch after fetching changes what is found.
    /// </summary>
    private RSACng? GetCng(SecureCertificate certificate)
    {
        var certs = CertManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore);
        var cert = certs.Find(certificate2 => certificate2.Thumbprint == certificate.Id);
        if (cert?.GetRSAPrivateKey() is RSACng cng)
        {
            return cng;
        }
        return null;
    }

    public byte[]? SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin)
    {
        var certs = CertManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore);
        X509Certificate2? cert = certs.Find(certificate2 => certificate2.Thumbprint == certificate.Id);
        // Set before any early return so the out parameter is always assigned.
        requiresPin = false;
        if (cert is null)
        {
            return null;
        }
        // Keys that are not CNG fall back to the legacy CSP path, which also reports whether a PIN
        // is needed.
        if (cert.GetRSAPrivateKey() is not RSACng cng)
        {
            return SignDataSHA512RSA(cert, dataToSign, out requiresPin);
        }
        using RSACng safeCng = cng;
        return cng.SignData(dataToSign, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Reads the key's UI Policy property; any nonzero flag is taken to mean the key prompts the
    /// user.
    /// </summary>
    private static bool RequirePinCng(RSACng cng)
    {
        if (!cng.Key.HasProperty("UI Policy", CngPropertyOptions.None))
        {
            return false;
        }
        var uiPolicyCbProperty = cng.Key.GetProperty("UI Policy", CngPropertyOptions.None);
        byte[] uiPolicyBytes = uiPolicyCbProperty.GetValue();
        // The byte array is pinned so its address stays fixed while it is read as a structure, and
        // it is freed straight after the copy.
        var gcHandle = GCHandle.Alloc(uiPolicyBytes, GCHandleType.Pinned);
        var ptr = gcHandle.AddrOfPinnedObject();
        var uiPolicy = Marshal.PtrToStructure<CngInterop.UiPolicy>(ptr);
        gcHandle.Free();
        return uiPolicy.DwFlags != 0;
    }

    /// <summary>
    /// Fetches a secure client certificate
    /// </summary>
    /// <param name="certificate">The encapsulated client certificate</param>
    /// <returns>The DER encoding of the certificate</returns>
    public byte[]? FetchSecureCertificateDer(SecureCertificate certificate)
    {
        var certs = CertManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore);
        X509Certificate2? cert = certs.Find(certificate2 => certificate2.Thumbprint == certificate.Id);
        return cert is null ? null : CertificateManager.ExtractDer(cert);
    }

    /// <summary>
    /// Stores ca certificate into Manifest
    /// </summary>
    /// <param name="hostname">The Evsatix Gateway hostname</param>
    /// <param name="base64EncodedCaCertificate">CA Certificate encoded to base 64 string</param>
    public Task StoreCaCertificateAsync(string hostname, string base64EncodedCaCertificate) => Task.Run(() =>
    {
        var cert = Convert.FromBase64String(base64EncodedCaCertificate);
        CertManager.StoreCertificate(hostname, cert);
    });

    /// <summary>
    /// Fetches CA Certificate based on its hostname a unique identifier.
    /// The CA certificate and the Evsatix gateway's hostname must match.
    /// </summary>
    /// <param name="hostname">The Evsatix Gateway hostname</param>
    /// <returns>The CA Certificate encoded as a base64 string.</returns>
    public Task<string?> FetchCaCertificateAsync(string hostname, bool useSystemStore) => Task.Run(() =>
    {
         // Both stores are searched only when useSystemStore is set; the next certificate lookup
         // always passes false.
         var cert = CertManager.GetCertificate(hostname, useSystemStore);
         return cert is null ? null : Convert.ToBase64String(cert);
    });

    /// <summary>
    /// Stores next CA certificate into Manifest
    /// </summary>
    /// <param name="hostname">The Evsatix Gateway hostname</param>
    /// <param name="base64EncodedCaCertificate">CA Certificate encoded to base 64 string</param>
    public Task StoreNextCaCertificateAsync(string hostname, string base64EncodedCaCertificate) => Task.Run(() =>
    {
        var cert = Convert.FromBase64String(base64EncodedCaCertificate);
        // The next certificate is kept under a "Next-" prefixed name so it can sit beside the
        // current one for the same host.
        CertManager.StoreCertificate($"Next-{hostname}", cert);
    });

    /// <summary>
    /// Fetches next CA Certificate based on its hostname a unique identifier.
    /// The CA certificate and the Evsatix gateway's hostname must match.
    /// </summary>
    /// <param name="hostname">The Evsatix Gateway hostname</param>
    /// <returns>The next CA Certificate encoded as a base64 string.</returns>
    public Task<string?> FetchNextCaCertificateAsync(string hostname)
    {
        if (hostname is null)
        {
            Log.Info("Cannot fetch certificate for null hostname.");
            return Task.FromResult<string?>(null);
        }
        return Task.Run(() =>
       {
           var cert = CertManager.GetCertificate($"Next-{hostname}", false);
           return cert is null ? null : Convert.ToBase64String(cert);
       });
    }

    /// <summary>
    /// Migrates the next CA Certificate to be the current one
    /// </summary>
    /// <param name="hostname">The Evsatix Gateway hostname</param>
    public async Task MigrateNextCaCertificateAsync(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        string? certificate = await FetchNextCaCertificateAsync(hostname).ConfigureAwait(false);
        if (certificate == null)
        {
            Log.Warn("Next certificate is null. Cannot migrate.");
            return;
        }
        // The current certificate is removed only once a next one is there to replace it.
        RemoveCaCertificate(hostname);
        // The staged entry is removed before the new current one is stored; a failure in between
        // leaves neither stored.
        CertManager.RemoveCertificate($"Next-{hostname}");
        await StoreCaCertificateAsync(hostname, certificate).ConfigureAwait(false);
        // Onboarding values are renamed last, only after the certificate swap has succeeded.
        Keychain.RenameKeys(previousOnBoardingPrefix, nextOnBoardingPrefix);
    }

    /// <summary>
    /// Stores Client certificate into Manifest
    /// </summary>
    /// <param name="distinguishedName">Distinguished Name of client certificate (CN=hostname)</param>
    /// <param name="base64EncodedPkcs12">Client Certificate encoded to base 64 string</param>
    public Task StoreClientCertificateAsync(string distinguishedName, string base64EncodedPkcs12) => Task.Run(() =>
    {
        var certBytes = Convert.FromBase64String(base64EncodedPkcs12);
        CertManager.StoreP12(distinguishedName, certBytes);
    });

    /// <summary>
    /// Fetches certificate based on its hostname a unique identifier.
    /// </summary>
    /// <param name="distinguishedName">unique identifier (CN=hostname)</param>
    /// <returns>certificate stored using the hostname as identity.</returns>
    public Task<string?> FetchClientCertificateAsync(string distinguishedName) => Task.Run(() =>
    {
        var cert = CertManager.GetP12(distinguishedName);
        return cert is null ? null : Convert.ToBase64String(cert);
    });

    /// <summary>
    /// Deletes a certificate based on the hostname.
    /// </summary>
    public void RemoveCaCertificate(string hostname) => CertManager.RemoveCertificate(hostname);

    /// <summary>
    /// Deletes a certificate based on the distinguished name.
    /// </summary>
    public Task RemoveClientCertificateAsync(string distinguishedName) => Task.Run(() => CertManager.RemoveCertificate(distinguishedName));

    /// <summary>
    /// Fetches the ids of the stored profiles.
    /// </summary>
    public Task<List<string>> FetchProfileIdsAsync() => Task.Run(() => _profileStorage.GetIds() ?? []);

    /// <summary>
    /// Stores the profile data contract in secure storage.
    /// </summary>
    public Task StoreProfileAsync(string id, string data) => Task.Run(() => _profileStorage.Store(id, data));

    /// <summary>
    /// Loads the profile data contract from secure storage.
    /// </summary>
    public Task<string?> LoadProfileAsync(string id) => Task.Run(() => _profileStorage.Get(id));

    /// <summary>
    /// Remove the profile data contract from secure storage.
    /// </summary>
    public Task RemoveProfileAsync(string id) => Task.Run(() => _profileStorage.Remove(id));

    /// <summary>
    /// Gets and deletes profile configurations from secure storage.
    /// </summary>
    /// <returns>A collection of configuring Collective identifiers and their corresponding configuration. These values are raw appliance responses but not specifically parsed as such.</returns>
    public virtual Task<List<(string? ConfiguringCollectiveIdentifier, string Data)>> GetAndDeleteProfileConfigurationsAsync() => Task.Run(() =>
    {
        List<(string, string)> output = [];

        // Each entry is removed even when its data is empty, so every call drains the storage and
        // configurations are returned at most once.
        foreach (string id in _profileConfigurationsStorage.GetIds() ?? [])
        {
            string? data = _profileConfigurationsStorage.Get(id);
            if (!string.IsNullOrEmpty(data))
            {
                output.Add((id, data));
            }
            _profileConfigurationsStorage.Remove(id);
        }
        return output;
    });

    /// <summary>
    /// Stores profile configuration into secure storage.
    /// </summary>
    /// <param name="configuringCollectiveIdentifier">Authenticator reference for configuration - unique identification key</param>
    /// <param name="data">The authenticator configuration</param>
    public virtual Task StoreProfileConfigurationAsync(string configuringCollectiveIdentifier, string data) => Task.Run(() =>
        _profileConfigurationsStorage.Store(configuringCollectiveIdentifier, data));

    /// <summary>
    /// Required for implementing <see cref="IReadCertificate.OnReload"/>.
    /// </summary>
    public event Action? OnReload
    {
        // The event is not supported here: handlers are discarded and never raised.
        add { }
        remove { }
    }

    /// <summary>
    /// Deletes all encrypted secrets from secure storage with one command.
    /// This command will delete all the client certificates and registry keys asynchronous.
    /// This should be the last command when User Initiated Un-install
    /// </summary>
    public Task WipeAsync() => Task.Run(() =>
    {
        // Certificates are wiped before keychain entries; if the first throws, the keychain is
        // left intact.
        CertManager.Wipe();
        Keychain.Wipe();
    });

    /// <summary>
    /// Stores the certificate in the My store
    /// </summary>
    /// <returns>The id</returns>
    public string StoreAuthenticationCertificate(byte[] p12Bytes, string password) =>
        CertManager.StoreAuthenticationP12(p12Bytes, password);

    /// <summary>
    /// Whether to use the LocalComputer certificate store or the CurrentUser certificate store.
    /// </summary>
    public bool UseLocalComputerCertificateStore
    {
        get
        {
            // A missing or unparsable value yields false, so the current-user store is the
            // default.
            bool.TryParse(Keychain.GetCustomValue(UseLocalComputerCertificateStoreKey), out var state);
            return state;
        }
        set => Keychain.StoreCustomValue(UseLocalComputerCertificateStoreKey, value.ToString());
    }

    public virtual System.Security.SecureString? FetchCertificatePin(string thumbprint)
    {
        string? encryptedPin = Keychain.GetCertificatePin(thumbprint);
        if (string.IsNullOrEmpty(encryptedPin))
        {
            return null;
        }
        // The thumbprint is the entropy, so a PIN decrypts only under the same thumbprint and the
        // same Windows user.
        string? decryptedPin = Decrypt(encryptedPin, GetEntropy(thumbprint));
        return decryptedPin?.ToSecureString();
    }

    public virtual void StoreCertificatePin(string thumbprint, System.Security.SecureString pin)
    {
        // A null conversion stores nothing and leaves any earlier PIN in place.
        string? unsecuredString = pin.ToSystemString();
        if (unsecuredString == null)
        {
            return;
        }
        string? encryptedPin = Encrypt(unsecuredString, GetEntropy(thumbprint));
        Keychain.StoreCertificatePin(thumbprint, encryptedPin);
    }

    private byte[] GetEntropy(string id) => Encoding.UTF8.GetBytes(id);

    public virtual void RemoveCertificatePin(string thumbprint) => Keychain.RemoveCertificatePin(thumbprint);

    public virtual async Task<bool> HasCredentialsAsync(string profileId)
    {
        Credentials? credentials = await FetchCredentialsAsync(profileId).ConfigureAwait(false);
        return credentials is not null && !credentials.IsNullOrEmpty();
    }

    public virtual Task<Credentials?> FetchCredentialsAsync(string profileId) => Task.Run(() =>
    {
        Credentials credentials = Keychain.GetCredentials(profileId);
        var (username, encryptedPassword) = credentials;
        // An empty password is returned as stored, with no decryption attempted.
        if (string.IsNullOrEmpty(encryptedPassword))
        {
            return credentials;
        }
        byte[] entropy = GetEntropy(profileId);
        // Silent so that a first failure on old data is not logged; only the legacy attempt logs
        // errors.
        string? decryptedPassword = Decrypt(encryptedPassword, entropy, silent: true);
        if (decryptedPassword is null)
        {
            // Fallback attempt with legacy entropy
            decryptedPassword = Decrypt(encryptedPassword, _legacyCredentialsEntropy, silent: false);
            if (decryptedPassword is not null)
            {
                // Reencrypt password with new entropy
                string? newEncryptedPassword = Encrypt(decryptedPassword, entropy);
                // Upgrading in place means the legacy entropy is needed only once per stored
                // password.
                Keychain.StoreCredentials(new Credentials(username, newEncryptedPassword), profileId);
            }
        }
        return new Credentials(username, decryptedPassword);
    });

    public virtual Task StoreCredentialsAsync(Credentials credentials, string profileId) => Task.Run(() =>
    {
        var (username, password) = credentials;
        // Only the password is required; the username may be null.
        ArgumentNullException.ThrowIfNull(password);
        string? encryptedPassword = Encrypt(password, GetEntropy(profileId));
        Keychain.StoreCredentials(new Credentials(username, encryptedPassword), profileId);
    });

    public virtual Task RemoveCredentialsAsync(string profileId) => Task.Run(() => Keychain.RemoveCredentials(profileId));

    private static string Encrypt(string encryptString, byte[] entropy)
    {
        byte[] encodedPin = Encoding.UTF8.GetBytes(encryptString);
        // CurrentUser scope means only the same Windows user can decrypt the value; the entropy
        // must match on decryption as well.
        byte[] encryptedPin = ProtectedData.Protect(encodedPin, entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encryptedPin);
    }

    /// <summary>
    /// Returns null on any failure, such as bad Base64, wrong entropy or wrong user, instead of
    /// throwing.
    /// </summary>
    private static string? Decrypt(string decryptString, byte[] entropy, bool silent = false)
    {
        try
        {
            byte[] raw = Convert.FromBase64String(decryptString);
            byte[] decodedPin = ProtectedData.Unprotect(raw, entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decodedPin);
        }
        catch (Exception e)
        {
            if (!silent)
            {
                Log.Error("Failed to decrypt data. Reason: " + e.Message);
            }
        }
        return null;
    }

    private static byte[] SignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin)
    {

        if (SHA512OID == null)
        {
            Log.Warn("Cannot sign - SHA512OID is null. Returning empty array.");
            requiresPin = false;
            return [];
        }

        // An empty array, not null, means signing failed on this path, and no PIN requirement is
        // reported.
        if (certificate.GetRSAPrivateKey() is not RSACryptoServiceProvider provider)
        {
            requiresPin = false;
            return [];
        }
        using var _ = provider;

        // A protected or inaccessible container is reported as needing a PIN even when signing
        // still goes ahead.
        requiresPin = provider.CspKeyContainerInfo.Protected || !provider.CspKeyContainerInfo.Accessible;
        if (provider.CspKeyContainerInfo.ProviderName != null
            && CryptographicProvidersWithSHA512Support.Contains(provider.CspKeyContainerInfo.ProviderName))
        {
            // These providers are listed as able to sign with SHA-512 directly, so no container is
            // reopened.
            return provider.SignData(data, SHA512OID);
        }

        // With no named container the key is exported with its private part into a fresh in-memory
        // provider that can sign with SHA-512; this throws for keys that cannot be exported.
        if (string.IsNullOrEmpty(provider.CspKeyContainerInfo.KeyContainerName))
        {
            using RSACryptoServiceProvider implicitProvider = new();
            try
            {
                if (certificate.GetRSAPrivateKey() is not RSACryptoServiceProvider certificateProvider)
                {
                    return [];
                }
                RSAParameters p = certificateProvider.ExportParameters(includePrivateParameters: true);
                implicitProvider.ImportParameters(p);
                return implicitProvider.SignData(data, SHA512OID);
            }
            catch (CryptographicException cex)
            {
                Log.Error("Failed to sign data with given certificate. Reason: " + cex.Message);
                requiresPin = false;
                return [];
            }
        }
        // The named container is reopened through the default provider type so SHA-512 is
        // available, keeping the same key slot.
        var csp = new CspParameters
        {
            KeyContainerName = provider.CspKeyContainerInfo.KeyContainerName,
            KeyNumber = provider.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange
                ? (int)KeyNumber.Exchange
                : (int)KeyNumber.Signature
        };
        // Without this flag a machine-level container would be looked for in the user's key store.
        if (provider.CspKeyContainerInfo.MachineKeyStore)
        {
            csp.Flags = CspProviderFlags.UseMachineKeyStore;
        }
        // PersistKeyInCsp keeps disposal from deleting the existing container.
        using var rsaAlgorithm = new RSACryptoServiceProvider(csp)
        {
            PersistKeyInCsp = true
        };
        return rsaAlgorithm.SignData(data, SHA512OID);
    }
}
