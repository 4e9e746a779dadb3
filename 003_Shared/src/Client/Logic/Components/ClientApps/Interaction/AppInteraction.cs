/*
 * Tracks how one pressed client app moves through its remedies, which are user actions that must
 * be shown before the app opens. Each call reads the current store entry through
 * ClientAppStoreFetcher, so changes made to the store between calls are picked up. Remedies are
 * marked as used by ActionIdentifier once they are presented, so each one is offered at most once
 * per instance. PrepareNextInteractionAsync shows the first available remedy, together with every
 * other available remedy that shares its GroupId, through the user-action provider. Dispose
 * removes any interaction the provider is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

public class AppInteraction : IDisposable
{
	private readonly IUserActionInteractionProvider _userActionInteractionProvider;
	private readonly ClientAppStoreFetcher _clientAppStoreFetcher;
	private readonly string _displayName;
	/// <summary>
	/// The keys are the ActionIdentifiers of remedies already presented; only ContainsKey is read,
	/// so the value is always true.
	/// </summary>
	private readonly Dictionary<string, bool> _usedRemedies;

	public AppInteraction(IUserActionInteractionProvider userActionInteractionProvider, ClientAppStoreFetcher clientAppStoreFetcher, string displayName)
	{
		_userActionInteractionProvider = userActionInteractionProvider;
		_clientAppStoreFetcher = clientAppStoreFetcher;
		_displayName = displayName;
		_usedRemedies = new Dictionary<string, bool>();
	}

	public void Dispose()
	{
		_userActionInteractionProvider.TryRemoveExisting();
	}

	public string? GetAppUri()
	{
		return _clientAppStoreFetcher.GetClientApp().Data.Uri;
	}

	public bool IsRemoteSession()
	{
		var clientApp = _clientAppStoreFetcher.GetClientApp();
		return clientApp.Type is AppShortcutType.RemoteSessionInBrowser or AppShortcutType.RemoteSessionInClient;
	}

	public RemoteSessionLaunchInfo? GetRemoteSessionLaunchInfo()
	{
		var clientApp = _clientAppStoreFetcher.GetClientApp();
		// Returns null for every other type; AppInteractionHandler relies on IsRemoteSession
		// checking the same two types before it asks for this info.
		if (clientApp.Type is not (AppShortcutType.RemoteSessionInBrowser or AppShortcutType.RemoteSessionInClient))
		{
			return null;
		}

		return new RemoteSessionLaunchInfo
		{
			Id = clientApp.Id,
		};
	}

	public string GetAppDisplayName()
	{
		return _clientAppStoreFetcher.GetClientApp().DisplayName;
	}

	public bool InteractionsExists()
	{
		return GetAvailableUserActions().Any();
	}

	public bool InteractionBlocked()
	{
		return _clientAppStoreFetcher.GetClientApp().IsBlocked();
	}

	public async Task PrepareNextInteractionAsync(IUserActionEndListener userActionEndListener)
	{
		var remedies = GetAvailableUserActions();
		// First throws on an empty list, so callers check InteractionsExists beforehand.
		var firstRemedy = remedies.First();

		if (!string.IsNullOrEmpty(firstRemedy.GroupId))
		{
			// Grouped remedies need not sit next to each other; the filter collects every
			// available remedy with the same GroupId and keeps them in store order.
			var remediesInGroup = remedies
				.Where(remedy => remedy.GroupId == firstRemedy.GroupId)
				.ToList();
			await SetupMultipleUserActionAppInteractionAsync(remediesInGroup, userActionEndListener);
		}
		else
		{
			await SetupUserActionAppInteractionAsync(firstRemedy, userActionEndListener);
		}
	}

	private async Task SetupMultipleUserActionAppInteractionAsync(IList<ClientAppRemedy> clientAppRemedies, IUserActionEndListener userActionEndListener)
	{
		var firstRemedy = clientAppRemedies.First();
		Log.Info($"Triggering Remedy Action {firstRemedy.Type} with groupId {firstRemedy.GroupId} for the App Shortcut. Remedy count: {clientAppRemedies.Count()}");
		var consumableList = new List<IConsumable>();
		foreach (var clientAppRemedy in clientAppRemedies)
		{
			var consumable = RemedyCreation.CreateConsumable(clientAppRemedy);
			consumableList.Add(consumable);
			var remedyIdentifier = clientAppRemedy.Params.ActionIdentifier;

			if (remedyIdentifier == null)
			{
				Log.Info($"Not tracking remedy with null ActionIdentifier.");
				continue;
			}

			// Marking a remedy here removes it from later GetAvailableUserActions results, so the
			// group is not shown again.
			_usedRemedies.Add(remedyIdentifier, true);
		}

		await _userActionInteractionProvider.CreateMultipleUserInteractionsAsync(consumableList, userActionEndListener, new ConsumableProperties
		{
			ShowFullscreen = true,
			DisplayName = _displayName,
			Dismissible = true,
		});
	}

	/// <summary>
	/// The remedy is marked only after the provider call returns, so if that call throws, the
	/// remedy stays available.
	/// </summary>
	private async Task SetupUserActionAppInteractionAsync(ClientAppRemedy clientAppRemedy, IUserActionEndListener userActionEndListener)
	{
		Log.Info("Triggering Remedy Action " + clientAppRemedy.Type + " for the App Shortcut.");
		var consumable = RemedyCreation.CreateConsumable(clientAppRemedy);
		await _userActionInteractionProvider.CreateUserInteractionAsync(consumable, userActionEndListener, new ConsumableProperties
		{
			ShowFullscreen = true,
			DisplayName = _displayName,
			Dismissible = true,
		});

		var remedyIdentifier = clientAppRemedy.Params.ActionIdentifier;
		if (remedyIdentifier == null)
		{
			Log.Info($"Not tracking remedy with null ActionIdentifier.");
			return;
		}

		_usedRemedies.Add(remedyIdentifier, true);
	}

	private IList<ClientAppRemedy> GetAvailableUserActions()
	{
		// A remedy is available only if it is Active, has an ActionIdentifier, and has not been
		// used yet; ToList takes a snapshot in store order.
		return _clientAppStoreFetcher.GetClientApp().Remedies.Where(remedy => remedy.Active && remedy.Params.ActionIdentifier != null && !_usedRemedies.ContainsKey(remedy.Params.ActionIdentifier)).ToList();
	}
}
