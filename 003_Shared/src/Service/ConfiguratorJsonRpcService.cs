/*
 * Exposes configuration and status operations as JSON-RPC methods. Stored configuration goes to a
 * ConfigureParser, and status and reload go to an IServiceConfigHandler. Every call that changes
 * or reloads configuration goes through ReloadServiceAsync, which reloads the handler and then
 * calls the subclass's Logout. While the handler reports Suspended, replies carry SuspendedMessage
 * so the caller learns the change waits for the headless client to resume.
 */
using System.Linq;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Service
{
    public abstract class ConfiguratorJsonRpcService
    {
        /// <summary>
        /// Used whenever the handler is suspended: it replaces the parser's message in
        /// remove-config and is appended as an extra result in send-config.
        /// </summary>
        private const string SuspendedMessage = "Client is suspended due to Full Client currently running. Changes will apply when the headless client resumes.";

        private readonly ConfigureParser _configureParser;
        /// <summary>
        /// Passed to GetConfigAsync on each get-config call; it stays false unless a subclass sets
        /// it.
        /// </summary>
        protected bool IgnoreAuthenticationParameters = false;
        private readonly IServiceConfigHandler _configHandler;

        /// <summary>
        /// Called by ReloadServiceAsync after every reload, so each configuration change also runs
        /// the subclass's logout.
        /// </summary>
        [JsonRpcMethod("logout")]
        protected abstract void Logout();
        
        protected ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler configHandler)
        {
            _configureParser = configureParser;
            _configHandler = configHandler;
        }

        /// <summary>
        /// Gets stored configurations.
        /// </summary>
        [JsonRpcMethod("get-config")]
        public async Task<StoredConfigurationContract> GetConfig()
        {
            Log.Info("Received get config request");
            return await _configureParser.GetConfigAsync(IgnoreAuthenticationParameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes configuration for specified profile.
        /// </summary>
        [JsonRpcMethod("remove-config")]
        public async Task<GenericContract> RemoveConfig()
        {
            Log.Info("Received request to remove config");
            var result = await _configureParser.RemoveConfigAsync().ConfigureAwait(false);
            // Suspension is checked before the reload, and the message overwrites whatever text
            // the parser returned.
            if (_configHandler.Suspended)
                result.Message = SuspendedMessage;
            await ReloadServiceAsync().ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Sends a request to store provided configuration. Configuration will be applied after service restart.
        /// </summary>
        /// <param name="config"><see cref="ConfigurationContract"/>.</param>
        [JsonRpcMethod("send-config", UseSingleObjectParameterDeserialization = true)]
        public async Task<ConfigurationResponseContract> SendConfig(ConfigurationContract config)
        {
            // Shortens the profile link only for the log line. A 40-character link is logged as
            // its first 10 characters plus "...", and the full link is restored before parsing.
            var originalProfileLink = config.ProfileLink;
            if (originalProfileLink is not null)
                config.ProfileLink = originalProfileLink[..(originalProfileLink.Length / 4)] + "...";
            
            Log.Info($"Received requested configuration '{config.ToJson()}'");

            config.ProfileLink = originalProfileLink;

            var res = await _configureParser.ParseConfigureParamsAsync(config).ConfigureAwait(false);
            await ReloadServiceAsync().ConfigureAwait(false);
            // The overall result succeeds if at least one parse result succeeded, and null entries
            // count as failures. The follow-up note is added only in that case.
            var success = res.Any(result => result?.Success ?? false);
            if (success)
            {
                res.Add(new ParseResultContract
                {
                    Success = true,
                    Response = "The client is going to apply the new configuration. Check client status to see the result."
                });
            }

            // The suspension note is appended even when nothing succeeded, and it does not change
            // the overall Success flag.
            if (_configHandler.Suspended)
            {
                res.Add(new ParseResultContract
                {
                    Success = true,
                    Response = SuspendedMessage
                });

            }

            return new ConfigurationResponseContract
            {
                Success = success,
                Results = res
            };
        }

        /// <summary>
        /// Request service reload. This is to enable reconnection for profiles with binary stored as plugin.
        /// </summary>
        /// <returns><see cref="GenericContract"/>.</returns>
        [JsonRpcMethod("request-reload")]
        public async Task<GenericContract> RequestReload()
        {
            Log.Info("Received reload request");
            await ReloadServiceAsync().ConfigureAwait(false);
            return new GenericContract
            {
                Success = true,
                Message = _configHandler.Suspended ? SuspendedMessage : null
            };
        }

        private async Task ReloadServiceAsync()
        {
            // Logout runs only after ReloadAsync completes; if the reload throws, Logout is not
            // reached.
            await _configHandler.ReloadAsync().ConfigureAwait(false);
            Logout();
        }

        /// <summary>
        /// Gets status of all clients.
        /// </summary>
        [JsonRpcMethod("get-status")]
        public StatusResponseContract GetStatus() =>
            _configHandler.GetStatus(null);

        /// <summary>
        /// Gets status of specific client (e.g. VpnProfile).
        /// </summary>
        [JsonRpcMethod("get-status", UseSingleObjectParameterDeserialization = true)]
        public StatusResponseContract GetStatus(StatusContract statusContract)
        {
            // Both overloads share the get-status name. A null contract is logged as empty and
            // passed to the handler just as the parameterless overload does.
            Log.Debug($"Received requested status '{statusContract?.ToJson()}'");
            return _configHandler.GetStatus(statusContract);
        }
    }
}
