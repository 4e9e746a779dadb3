/*
 * Connects the app-source provider, the action center and the token provider to a synchronizer and
 * an interaction handler. The synchronizer and the handler share one ClientAppStore. The
 * constructor subscribes to the app triggered, app cancelled and entitlement-token events, and
 * Dispose unsubscribes them. New entitlement tokens are stored as the initial list and
 * synchronized at once. Each ProcessAsync call either re-syncs the app list from changed sources
 * or re-syncs apps after an initial-list update, and then synchronizes interactions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps
{
    public class ClientAppLogic : IDisposable
    {
        private readonly IClientAppSourcesProvider _appSourcesProvider;
        private readonly IActionCenter _actionCenter;

        private readonly ClientAppSynchronizer _clientAppSynchronizer;
        private readonly AppInteractionHandler _appInteractionHandler;
        private readonly ITokenProvider _tokenProvider;

        public ClientAppLogic(IClientAppSourcesProvider appSourcesProvider, IUserActionInteractionProvider userActionInteractionProvider, IActionCenter actionCenter, ITokenProvider tokenProvider)
        {
            _appSourcesProvider = appSourcesProvider;
            _actionCenter = actionCenter;
            _tokenProvider = tokenProvider;

            // The synchronizer and the interaction handler get the same store instance, so apps
            // synchronized into it are the ones the interaction handler works with.
            var clientAppStore = new ClientAppStore();
            _clientAppSynchronizer = new ClientAppSynchronizer(clientAppStore, _actionCenter);
            _appInteractionHandler = new AppInteractionHandler(clientAppStore, userActionInteractionProvider, actionCenter);

            // These subscriptions keep this instance referenced from the action center and token
            // provider until Dispose detaches them.
            _actionCenter.OnAppTriggered += HandleOnAppTriggeredAsync;
            _actionCenter.OnAppCancelled += HandleOnAppCancelled;
            _tokenProvider.OnEntitlementTokensUpdated += HandleOnEntitlementTokensUpdatedAsync;
        }

        public void Dispose()
        {
            _actionCenter.OnAppTriggered -= HandleOnAppTriggeredAsync;
            _actionCenter.OnAppCancelled -= HandleOnAppCancelled;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleOnEntitlementTokensUpdatedAsync;
        }

        /// <summary>
        /// Only InvalidDataException is caught and logged here; any other exception from the
        /// handler reaches whoever awaits this event handler.
        /// </summary>
        private async Task HandleOnAppTriggeredAsync(string id, Guid? liveAppInstance)
        {
            try
            {
                await _appInteractionHandler.HandleAppPressedAsync(id, liveAppInstance);
            }
            catch (InvalidDataException e)
            {
                Log.Error($"Could not parse incoming app interaction '{e.Message}' and id '{id}'");
            }
        }

        private void HandleOnAppCancelled(string id)
        {
            _appInteractionHandler.HandleAppCancelled(id);
        }

        /// <summary>
        /// The initial list must be stored before SynchronizeApps runs, so that the synchronization
        /// sees the new entitlements.
        /// </summary>
        public void ParseEntitlementToken(IEnumerable<SiteEntitlements> entitlementTokens)
        {
            _clientAppSynchronizer.StoreInitialList(entitlementTokens);
            _clientAppSynchronizer.SynchronizeApps();
        }

        /// <summary>
        /// The work is synchronous; a completed task is returned only to match the event's
        /// Task-returning signature.
        /// </summary>
        private Task HandleOnEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            ParseEntitlementToken(authorizationData.SiteEntitlements);

            return Task.CompletedTask;
        }

        /// <summary>
        /// The two branches exclude each other: if the sources changed, SynchronizeApps is not
        /// called in the same pass even when InitialListUpdated is set.
        /// </summary>
        public async Task ProcessAsync()
        {
            // check if any apps or statuses have changed
            if (_appSourcesProvider.AppSourceProvidersChanged(out var sourcesProviders))
            {
                // A null provider sequence is passed on as an empty list.
                _clientAppSynchronizer.SynchronizeAppList(sourcesProviders?.ToList() ?? []);
            }
            else if (_clientAppSynchronizer.InitialListUpdated)
            {
                _clientAppSynchronizer.SynchronizeApps();
            }

            // always synchronize interactions
            await _appInteractionHandler.SynchronizeInteractionsAsync();
        }
    }
}
