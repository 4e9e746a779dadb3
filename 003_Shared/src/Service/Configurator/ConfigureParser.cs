/*
 * Applies client configuration and reports what is stored, working through IConfiguratorManager
 * and the Setup object's profiles. ParseConfigureParamsAsync converts a ConfigurationContract into
 * parameters. It then handles credentials, the controller URL, a certificate file, a local
 * computer certificate and the log level in turn. Each step returns a result, or null when its
 * parameter is absent, and the nulls are dropped. Setting a controller URL removes all existing
 * profiles first. GetConfigAsync reports the stored settings, reading the controller URL from the
 * selected profile or the manager and the identity provider from the profile only.
 * RemoveConfigAsync clears profiles and stored settings.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Shared.Service.Configurator
{
    public class ConfigureParser
    {
        /// <summary>
        /// Identifiers that tag each ConfigurationInformationContract returned by GetConfigAsync;
        /// the controller URL entry is tagged "profile".
        /// </summary>
        public const string ProfileIdentifier = "profile";
        public const string ProviderIdentifier = "identityprovider";
        public const string CredentialsIdentifier = "credentials";
        public const string AuthenticationCertificateIdentifier = "authenticationcertificatepath";

        private IConfiguratorManager _configuratorManager;
        private Client.Logic.Components.Setup.Setup _setup;


        public ConfigureParser(IConfiguratorManager configuratorManager, Client.Logic.Components.Setup.Setup setup)
        {
            _configuratorManager = configuratorManager;
            _setup = setup;
        }

        /// <summary>
        /// Steps run one after another in a fixed order. Both certificate steps set
        /// PreferredAuthenticationCertificateName and UseLocalComputerCertificateStore, so when
        /// both are given and the local computer certificate is found, that later step's values are
        /// the ones kept.
        /// </summary>
        public async Task<List<ParseResultContract>> ParseConfigureParamsAsync(ConfigurationContract configurationContract)
        {
            var parsedParams = ConfiguratorParams.ParseFromContract(configurationContract);

            // Parse Credentials
            var credentialsResult = await ParseCredentialsAsync(parsedParams.Username, parsedParams.Password).ConfigureAwait(false);

            // Parse controller url
            var (controllerUrlResult, identityProviderName) = await ParseControllerUrlAsync(parsedParams.ControllerUrl).ConfigureAwait(false);

            // Parse Authentication certificate       
            var authCertResult = await ParseAuthenticationCertificateAsync(parsedParams.AuthenticationCertificatePath, parsedParams.AuthenticationCertificatePassword).ConfigureAwait(false);

            // Parse local computer stored certificate      
            var localCertResult = await ParseLocalComputerCertificateAsync(parsedParams.LocalComputerCertificateName).ConfigureAwait(false);
            
            // The identity provider result comes from the name that the controller URL step
            // returned. ParseLogLevel runs while this list is being built, after the other steps.
            var parseResults = new List<ParseResultContract>
            {
                credentialsResult,
                controllerUrlResult,
                IdentityProviderName(identityProviderName),
                authCertResult,
                localCertResult,
                ParseLogLevel(parsedParams.LogLevel)
            };

            // Absent parameters yield null, so the list reports only the supplied parameters and
            // may be empty.
            parseResults.RemoveAll(contract => contract == null);

            return parseResults;
        }


        /// <summary>
        /// Profiles are removed first, each with the CA certificate for its controller host. Then
        /// the stored URL, credentials, certificate name and admin-controlled profiles are removed.
        /// Success is always true; an exception from any step propagates instead.
        /// </summary>
        public async Task<GenericContract> RemoveConfigAsync()
        {
            await RemoveProfilesAsync().ConfigureAwait(false);

            await _configuratorManager.RemoveControllerUrlAsync().ConfigureAwait(false);
            await _configuratorManager.RemoveCredentialsAsync().ConfigureAwait(false);
            await _configuratorManager.RemoveAuthenticationCertificateNameAsync().ConfigureAwait(false);
            await _configuratorManager.RemoveProfilesControlledByAdminCollectivesAsync().ConfigureAwait(false);

            return new GenericContract() { Success = true };
        }


        /// <summary>
        /// The controller URL and provider entries are always included, in that order. Credential
        /// and certificate entries follow only when ignoreAuthenticationParameters is false.
        /// </summary>
        public async Task<StoredConfigurationContract> GetConfigAsync(bool ignoreAuthenticationParameters)
        {
            var configs = new List<ConfigurationInformationContract>
            {
                GetControllerUrlResponse(),
                GetProviderResponse(),
            };

            if (!ignoreAuthenticationParameters)
            {
                configs.Add(await GetCredentialsResponseAsync().ConfigureAwait(false));
                configs.Add(await GetAuthenticationCertificateResponseAsync().ConfigureAwait(false));
            }

            return new StoredConfigurationContract() { Configs = configs };
        }


        /// <summary>
        /// Prefers the selected profile's controller host and falls back to the manager's stored
        /// URL. Only the host is reported and returned in Value, never the full URL.
        /// </summary>
        public ConfigurationInformationContract GetControllerUrlResponse()
        {
            var config = new ConfigurationInformationContract
            {
                Identifier = ProfileIdentifier,
                Configured = false,
                Response = "Controller URL is not configured"
            };

            var controllerUrlAsString = _setup.SelectedProfile?.ControllerUrl?.Url?.Host;

            if (string.IsNullOrEmpty(controllerUrlAsString))
            {
                controllerUrlAsString = _configuratorManager.ControllerUrl?.Host;

                if (string.IsNullOrEmpty(controllerUrlAsString))
                {
                    return config;
                }
            }

            config.Configured = true;
            config.Response = $"Controller URL is set to '{controllerUrlAsString}'";
            config.Value = controllerUrlAsString;

            return config;
        }


        /// <summary>
        /// Unlike the controller URL, there is no fallback to the manager, so a missing selected
        /// profile reports the provider as not configured.
        /// </summary>
        public ConfigurationInformationContract GetProviderResponse()
        {
            var providerConfig = new ConfigurationInformationContract()
            {
                Identifier = ProviderIdentifier,
                Configured = false,
                Response = "Identity provider is not configured"
            };

            var providerFromSetup = _setup.SelectedProfile?.IdentityProvider?.Name;

            if (string.IsNullOrEmpty(providerFromSetup))
            {
                return providerConfig;
            }
            else
            {
                providerConfig.Configured = true;
                providerConfig.Response = $"Identity provider is set to '{providerFromSetup}'";
                providerConfig.Value = providerFromSetup;
            }

            return providerConfig;
        }


        /// <summary>
        /// There are four cases: nothing stored, both stored (the only configured case), username
        /// only, and password only. The password-only case falls through with Configured false and
        /// no Response set. The password value never appears in a response.
        /// </summary>
        private async Task<ConfigurationInformationContract> GetCredentialsResponseAsync()
        {
            var credsConfig = new ConfigurationInformationContract
            {
                Identifier = CredentialsIdentifier,
                Configured = false              
            };

            var credentials = await _configuratorManager.GetCredentialsAsync().ConfigureAwait(false);

            // Credentails stored neither username nor password  
            if (credentials == null || (string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password)))
            {
                credsConfig.Response = "Neither username nor password is configured";

                return credsConfig;
            }

            // Credentails stored both username and password
            if (!string.IsNullOrEmpty(credentials.Username) && !string.IsNullOrEmpty(credentials.Password))
            {
                credsConfig.Configured = true;
                credsConfig.Response = $"Username is set to '{credentials.Username}' and password exists";

                return credsConfig;
            }

            // Credentails stored username without password
            if (!string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password))
            {
                credsConfig.Response = $"Username is set to '{credentials.Username}' but no password exists";
            }

            return credsConfig;
        }

        /// <summary>
        /// Configured only when a name is stored and the manager also returns a certificate; a name
        /// without a retrievable certificate reports not configured. With no name, the certificate
        /// is not fetched.
        /// </summary>
        private async Task<ConfigurationInformationContract> GetAuthenticationCertificateResponseAsync()
        {
            var authCertConfig = new ConfigurationInformationContract
            {
                Identifier = AuthenticationCertificateIdentifier,
                Configured = false,
                Response = "Authentication certificate is not configured"
            };

            var certName = _configuratorManager.PreferredAuthenticationCertificateName;

            if (string.IsNullOrEmpty(certName) || await _configuratorManager.GetAuthenticationCertAsync().ConfigureAwait(false) is null)
            {
                return authCertConfig;
            }

            authCertConfig.Configured = true;
            authCertConfig.Value = certName;
            authCertConfig.Response = $"Authentication certificate with name '{certName}' is configured";

            return authCertConfig;
        }


        /// <summary>
        /// Returns null when both values are absent and a failure when exactly one is given; in
        /// neither case is anything stored. Only a complete pair is stored.
        /// </summary>
        private async Task<ParseResultContract> ParseCredentialsAsync(string username, string password)
        {
            bool missingUser = string.IsNullOrEmpty(username);
            bool missingPassword = string.IsNullOrEmpty(password);

            if (missingUser && missingPassword)
            {
                Log.Debug("Username and password missing");

                return null;
            }
            else if (missingUser || missingPassword)
            {
                return new ParseResultContract() { Success = false, Response = $"Both username and password parameter are required to set credentials" };
            }

            var credentials = new Credentials(username, password);
            await _configuratorManager.StoreCredentialsAsync(credentials).ConfigureAwait(false);

            return new ParseResultContract() { Success = true, Response = $"Credentials for username '{username}' set" };
        }


        /// <summary>
        /// Names are matched case-insensitively under the current culture. On a miss, the response
        /// lists every available certificate in brackets, and the store settings are left
        /// unchanged.
        /// </summary>
        private async Task<ParseResultContract> ParseLocalComputerCertificateAsync(string localComputerCertificateName)
        {
            if (string.IsNullOrEmpty(localComputerCertificateName))
            {
                Log.Debug("Local Machine certificate name is missing");

                return null;
            }

            var localComputerCerts = await _configuratorManager.GetLocalComputerCertificatesAsync().ConfigureAwait(false);

            if (!localComputerCerts.Exists(cert => string.Equals(cert.Name, localComputerCertificateName, StringComparison.CurrentCultureIgnoreCase)))
            {
                return new ParseResultContract()
                {
                    Success = false,
                    Response = $"Authentication certificate '{localComputerCertificateName}' could not be found in local computer certificate store. Certificates available for authentication: {string.Join(", ", localComputerCerts.Select(cert => $"[{cert}]"))}"
                };
            }

            _configuratorManager.UseLocalComputerCertificateStore = true;
            _configuratorManager.PreferredAuthenticationCertificateName = localComputerCertificateName;

            return new ParseResultContract() { Success = true, Response = $"Authentication certificate is set to '{localComputerCertificateName}' in local computer certificate store" };
        }


        /// <summary>
        /// Each profile's CA certificate is removed by its controller host, which is null when the
        /// profile has no URL.
        /// </summary>
        private async Task RemoveProfilesAsync()
        {
            var profiles = _setup.Profiles;

            foreach (var profile in profiles)
            {
                await _setup.RemoveProfileAsync(profile).ConfigureAwait(false);
                await _configuratorManager.RemoveCaCertAsync(profile?.ControllerUrl?.Url?.Host).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// The URL is validated before anything changes, so a UrlException leaves profiles and the
        /// stored URL untouched. On success, the URL is stored as given while the response reports
        /// the validated host, and the validator's identity provider name is passed back.
        /// </summary>
        private async Task<(ParseResultContract result, string identityProviderName)> ParseControllerUrlAsync(string controllerUrl)
        {
            if (string.IsNullOrEmpty(controllerUrl))
            {
                Log.Debug("Controller URL missing");

                return (null, null);
            }

            try
            {
                var validatedControllerUrl = UrlFormatter.ValidateControllerUrl(controllerUrl, null, out var urlConfig);
                await RemoveProfilesAsync().ConfigureAwait(false);
                _configuratorManager.ControllerUrl = new Uri(controllerUrl);

                return (new ParseResultContract() { Success = true, Response = $"Controller URL is set to '{validatedControllerUrl.Host}'" }, urlConfig.IdentityProviderName);
            }
            catch (UrlException e)
            {
                return (new ParseResultContract() { Success = false, Response = e.Message }, null);
            }
        }


        /// <summary>
        /// Only builds a success report for the name found in the controller URL; it stores nothing
        /// itself.
        /// </summary>
        private ParseResultContract IdentityProviderName(string identityProviderName)
        {
            if (string.IsNullOrEmpty(identityProviderName))
            {
                Log.Debug("Identity Provider Name missing");

                return null;
            }

            return new ParseResultContract() { Success = true, Response = $"Identity Provider is set to '{identityProviderName}'" };
        }


        /// <summary>
        /// The file must exist before the manager is asked to store it, and an empty returned name
        /// counts as failure. On success, the stored file certificate is selected and the local
        /// computer store is turned off. Only CryptographicException becomes a failure result;
        /// other exceptions propagate.
        /// </summary>
        private async Task<ParseResultContract> ParseAuthenticationCertificateAsync(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            if (string.IsNullOrEmpty(authenticationCertificatePath))
            {
                Log.Debug("Authentication certificate path missing");

                return null;
            }

            if (!File.Exists(authenticationCertificatePath))
            {
                return new ParseResultContract() { Success = false, Response = $"Could not locate certificate for path '{authenticationCertificatePath}'" };
            }

            try
            {
                var storedCertificateName = await _configuratorManager.StoreAuthenticationCertAsync(authenticationCertificatePath, authenticationCertificatePassword).ConfigureAwait(false);

                if (string.IsNullOrEmpty(storedCertificateName))
                {
                    return new ParseResultContract() { Success = false, Response = $"Failed to store authentication certificate" };
                }

                _configuratorManager.PreferredAuthenticationCertificateName = storedCertificateName;
                _configuratorManager.UseLocalComputerCertificateStore = false;

                return new ParseResultContract() { Success = true, Response = $"Authentication certificate is set to '{storedCertificateName}'" };
            }
            catch (CryptographicException ex)
            {
                Log.Warn("Failed to store Authentication certificate.");

                return new ParseResultContract() { Success = false, Response = $"Certificate is invalid: {ex.Message}" };
            }
        }


        /// <summary>
        /// Changes the global Log.Level at once, as a side effect of parsing.
        /// </summary>
        private static ParseResultContract ParseLogLevel(LogLevel? logLevel)
        {
            if (!logLevel.HasValue)
            {
                Log.Debug("LogLevel missing");

                return null;
            }

            Log.Level = logLevel.Value;

            return new ParseResultContract() { Success = true, Response = $"Log level is set to '{logLevel}'." };
        }
    }
}
