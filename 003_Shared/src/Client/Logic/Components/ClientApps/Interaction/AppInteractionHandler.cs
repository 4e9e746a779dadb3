/*
 * Handles a press on an app shortcut: it builds an AppInteraction for the stored app, shows its
 * pending remedies step by step, and then launches the app or a remote session unless the app is
 * blocked. As the IUserActionEndListener, UserActionFinished only sets a flag; the next step runs
 * when SynchronizeInteractionsAsync is called. Only one interaction is kept at a time, and a new
 * press disposes the old one. The current interaction is captured before each await and disposed
 * only if the field still holds it, so an interaction started by a later press is not torn down.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

public class AppInteractionHandler : IUserActionEndListener
{
	private readonly ClientAppStore _clientAppStore;
	private readonly IUserActionInteractionProvider _userActionInteractionProvider;
	private readonly IAppLauncher _appLauncher;
	private AppInteraction? _existingAppInteraction;
	/// <summary>
	/// Set by UserActionFinished, consumed by SynchronizeInteractionsAsync, and cleared whenever
	/// the interaction is disposed.
	/// </summary>
	private bool _processNextInteraction;
	/// <summary>
	/// Kept from the latest press and passed through when a remote session is launched.
	/// </summary>
	private Guid? _pressLiveAppInstance;

	public AppInteractionHandler(ClientAppStore clientAppStore, IUserActionInteractionProvider userActionInteractionProvider, IAppLauncher appLauncher)
	{
		_clientAppStore = clientAppStore;
		_userActionInteractionProvider = userActionInteractionProvider;
		_appLauncher = appLauncher;
	}

	public async Task HandleAppPressedAsync(string id, Guid? liveAppInstance = null)
	{
		Log.Info("Starting the process for App Shortcut '" + (id ?? "null") + "'.");
		_pressLiveAppInstance = liveAppInstance;
		if (_existingAppInteraction != null)
		{
			DisposeAppInteraction();
		}

		// The previous interaction has already been disposed at this point, so a missing id leaves
		// no interaction active.
		if (!_clientAppStore.StoredAppExists(id))
		{
			throw new MissingIdException("Could not retrieve stored client app with ID '" + (id ?? "null") + "'");
		}

		var clientAppStoreFetcher = new ClientAppStoreFetcher(id, _clientAppStore);
		var clientApp = clientAppStoreFetcher.GetClientApp();

		_existingAppInteraction = new AppInteraction(_userActionInteractionProvider, clientAppStoreFetcher, clientApp.DisplayName);
		await NextUserActionInteractionAsync();
	}

	public void HandleAppCancelled(string? id)
	{
		_existingAppInteraction?.Dispose();
		_existingAppInteraction = null;
	}

	public async Task SynchronizeInteractionsAsync()
	{
		if (!_processNextInteraction)
		{
			return;
		}

		_processNextInteraction = false;
		await NextUserActionInteractionAsync();
	}

	private async Task NextUserActionInteractionAsync()
	{
		if (_existingAppInteraction == null)
		{
			Log.Warn("App Shortcut is not available for interaction.");
			return;
		}

		// Captured so that if another press replaces the field during an await, the newer
		// interaction is not disposed below.
		var appInteraction = _existingAppInteraction;
		try
		{
			if (_existingAppInteraction.InteractionsExists())
			{
				// Returning here keeps the interaction alive until the user actions end and a
				// synchronize call follows.
				await _existingAppInteraction.PrepareNextInteractionAsync(this);
				return;
			}

			// No remedies remain, so the app is launched and the interaction ends.
			await AppInteractionFinishedAsync().ConfigureAwait(false);
		}
		catch (MissingIdException ex)
		{
			Log.Warn("Failed to prepare user interaction on app with message '" + ex.Message + "'");
		}

		if (_existingAppInteraction == appInteraction)
		{
			DisposeAppInteraction();
		}
	}

	/// <summary>
	/// Only records that the step ended; nothing advances until SynchronizeInteractionsAsync is
	/// called.
	/// </summary>
	public void UserActionFinished()
	{
		_processNextInteraction = true;
	}

	private async Task AppInteractionFinishedAsync()
	{
		if (_existingAppInteraction == null)
		{
			Log.Info("AppShortcut URL was prevented from opening.");
			DisposeAppInteraction();
			return;
		}

		var appUri = _existingAppInteraction.GetAppUri();
		var appDisplayName = _existingAppInteraction.GetAppDisplayName();
		var appInteraction = _existingAppInteraction;

		if (!_existingAppInteraction.InteractionBlocked())
		{
			try
			{
				if (_existingAppInteraction.IsRemoteSession())
				{
					// The null-forgiving operator depends on IsRemoteSession and
					// GetRemoteSessionLaunchInfo checking the same shortcut types.
					var remoteSessionLaunchInfo = _existingAppInteraction.GetRemoteSessionLaunchInfo()!;
					await _appLauncher.LaunchRemoteSessionAsync(remoteSessionLaunchInfo, _pressLiveAppInstance).ConfigureAwait(false);
				}
				else
				{
					// A missing URI is passed on as an empty string.
					await _appLauncher.LaunchAsync(appUri ?? "", appDisplayName).ConfigureAwait(false);
				}
			}
			catch (ErrorMessageException ex)
			{
				Log.Error("App " + appUri + " crashed unexpectedly. " + ex.Message);
			}
		}
		else
		{
			Log.Info("AppShortcut URL was prevented from opening. URL: '" + appUri + "'");
		}

		if (_existingAppInteraction == appInteraction)
		{
			DisposeAppInteraction();
		}
	}

	private void DisposeAppInteraction()
	{
		// Clearing the flag keeps a pending UserActionFinished from advancing an interaction
		// created later.
		_processNextInteraction = false;
		_existingAppInteraction?.Dispose();
		_existingAppInteraction = null;
	}
}
