/*
 * Settings manager used when the client runs as a service. It overrides the base settings so the
 * controller URL, the admin-controlled profile list and the preferred certificate name are kept in
 * a Keychain as custom values, while credentials and certificates go through SecureStorage.
 * Several base behaviours are fixed here: AutoStart and HasUserApproval always report true,
 * DefaultProfiles is always empty, and timeouts are the defaults. Most async members finish
 * synchronously and return completed tasks.
 */
#nullable enable
using Shared.Client;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Stratus.WindowsClient.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    ///     Application and user settings.
    /// </summary>
    public class ServiceSettingsManager(SecureStorage secureStorage, Keychain keyChain) : SettingsManager, IConfiguratorSettingsManager
    {
        /// <summary>
        /// Starts true and changes only through OverrideIsService.
        /// </summary>
        private bool _isService = true;

        public override bool IsService
            => _isService;

        public void OverrideIsService(bool isService)
        {
            _isService = isService;
        }

        public override TimeoutSettings TimeoutSettings => TimeoutSettings.DefaultTimeouts;
        public override bool AutoStart
        {
            get => true;
            // The setter ignores assignments, so auto-start cannot be turned off through this
            // manager.
            set { }
        }

        private readonly SecureStorage _secureStorage = secureStorage;
        private readonly Keychain _keychain = keyChain;

        private const string AuthenticationCertificateKey = "AuthenticationCertificate";
        private const string ControllerUrlKey = "ControllerUrl";
        private const string ProfilesControlledByAdminCollectivesKey = "ProfilesControlledByAdminCollectives";

        public override Uri? ControllerUrl
        {
            get
            {
                var uriString = _keychain.GetCustomValue(ControllerUrlKey);
                if (string.IsNullOrEmpty(uriString))
                {
                    return null;
                }

                string uri = Uri.IsWellFormedUriString(uriString, UriKind.Absolute) ? uriString : $"https://{uriString}";
                return new Uri(uri);
            }
            set
            {
                if (value == null)
                {
                    _keychain.RemoveCustomValue(ControllerUrlKey);
                    return;
                }

                string valueToSave = value.ToString();
                _keychain.StoreCustomValue(ControllerUrlKey, valueToSave);
            }
        }

        /// <summary>
        /// Always empty, unlike the base class, which reads installer-provided profiles from
        /// settings.
        /// </summary>
        public override List<string> DefaultProfiles
            => [];

        public override IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get
            {
                string? customValue = _keychain.GetCustomValue(ProfilesControlledByAdminCollectivesKey);

                // Entries are stored as one semicolon-joined string. Empty pieces are dropped on
                // read, and a missing value yields an empty list; for example, a stored x;;y reads
                // back as [x, y].
                return [.. (customValue ?? string.Empty)
                    .Split(";")
                    .Where(x => !string.IsNullOrEmpty(x))];
            }
            set
            {
                // A null or empty list removes the key rather than storing an empty string.
                if (value != null && value.Any())
                {
                    _keychain.StoreCustomValue(ProfilesControlledByAdminCollectivesKey, string.Join(";", value));
                }
                else
                {
                    _keychain.RemoveCustomValue(ProfilesControlledByAdminCollectivesKey);
                }
            }
        }

        public string PreferredAuthenticationCertificateName
        {
            get => _keychain.GetCustomValue(AuthenticationCertificateKey);
            set => _keychain.StoreCustomValue(AuthenticationCertificateKey, value);
        }

        public bool UseLocalComputerCertificateStore
        {
            get => _secureStorage.UseLocalComputerCertificateStore;
            set => _secureStorage.UseLocalComputerCertificateStore = value;
        }

        public Task StoreCredentialsAsync(Credentials credentials)
            => _secureStorage.StoreCredentialsAsync(credentials, string.Empty);

        public Task<string> StoreAuthenticationCertAsync(string authenticationCertificatePath, string? authenticationCertificatePassword)
        {
            // The PFX file is read synchronously, so a missing path throws before any task is
            // returned.
            var certAsPfxBytes = File.ReadAllBytes(authenticationCertificatePath);
            return Task.FromResult(_secureStorage.StoreAuthenticationCertificate(certAsPfxBytes, authenticationCertificatePassword));
        }

        public Task RemoveControllerUrlAsync()
        {
            _keychain.RemoveCustomValue(ControllerUrlKey);

            return Task.CompletedTask;
        }

        public Task RemoveProfilesControlledByAdminCollectivesAsync()
        {
            _keychain.RemoveCustomValue(ProfilesControlledByAdminCollectivesKey);

            return Task.CompletedTask;
        }

        public Task RemoveCredentialsAsync()
            => _secureStorage.RemoveCredentialsAsync(string.Empty);

        public Task RemoveCaCertAsync(string controllerUrl)
        {
            _secureStorage.RemoveCaCertificate(controllerUrl);

            return Task.CompletedTask;
        }

        public Task RemoveAuthenticationCertificateNameAsync()
        {
            _keychain.RemoveCustomValue(AuthenticationCertificateKey);

            return Task.CompletedTask;
        }

        public Task<Credentials?> GetCredentialsAsync()
            => _secureStorage.FetchCredentialsAsync(string.Empty);

        public async Task<SecureCertificate?> GetAuthenticationCertAsync()
        {
            var certs = await _secureStorage.FetchAuthenticationCertificatesAsync().ConfigureAwait(false);
            // Matches the stored preference by exact, case-sensitive name. List.Find yields null
            // when no certificate matches.
            return certs.Find(certificate => certificate.Name == PreferredAuthenticationCertificateName);
        }

        public Task<List<SecureCertificate>> GetLocalComputerCertificatesAsync()
            => _secureStorage.FetchAuthenticationCertificatesAsync(true);

        /// <summary>
        /// Every property here reads the keychain or secure storage directly, so nothing is cached
        /// and there is nothing to reload.
        /// </summary>
        public Task ReloadConfigurationAsync()
            => Task.CompletedTask;

        public override bool HasUserApproval => true;

        public override string ScriptsPath
            => Path.Combine(ProgramPaths.GetProgramDataPath("Evsatix"), "Scripts");
    }
}
