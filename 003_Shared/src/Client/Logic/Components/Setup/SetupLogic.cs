/*
 * Runs all setup changes one at a time through a queue of async delegates that a periodic
 * ProcessAsync call drains in order. Public methods enqueue work, raise OnSetupWillBeUpdated, and
 * often hand back a TaskCompletionSource task that the queued delegate completes. Cancellable
 * items also register a cancel action, so ReloadProfilesForWebAsync can drop pending work and
 * cancel the tasks callers are awaiting. Profiles come from validated controller URLs, default
 * profiles and collective profile configurations. Each one is initialized through the login API
 * before it is stored in the shared Setup, and ProcessAsync raises OnSetupUpdated after every
 * item.
 */
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using System.Collections.Concurrent;
using System.Data;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Nothing enqueued here runs until ProcessAsync is called. The constructor already enqueues the
/// first retrieval, so the first ProcessAsync call loads the setup.
/// </summary>
public class SetupLogic
{
    private readonly Setup _currentSetup;
    private readonly ISettingsManager _settingsManager;
    private readonly Func<IControllerLoginApi> _controllerLoginApiFactory;
    /// <summary>
    /// Items run strictly in FIFO order, and each one is awaited before the next is dequeued. Items
    /// enqueued while another runs still execute in the same drain.
    /// </summary>
    private readonly ConcurrentQueue<Func<Task>> _taskProcessingQueue = new();
    /// <summary>
    /// Keyed by delegate reference. ProcessAsync removes the entry just before it runs the item, so
    /// only items that never started can be cancelled. Items enqueued with a plain Enqueue have no
    /// entry, and dropping them cancels nothing.
    /// </summary>
    private readonly ConcurrentDictionary<Func<Task>, Action> _pendingCancellations = new();
    private readonly RetryTimer _headlessRetryTimer;

    public delegate void SetupUpdated();
    public delegate void InitializeSetupResult(string? errorMessage);
    public event Action? OnSetupWillBeUpdated;
    public event SetupUpdated? OnSetupUpdated;
    public event InitializeSetupResult? OnInitializeSetupResult;
    /// <summary>
    /// Set to true by InitializeSetupAsync once stored default profiles or a controller URL pass
    /// validation; nothing in this class resets it.
    /// </summary>
    public bool WillMigrate { get; private set; }

    public SetupLogic(Setup setup, ISettingsManager settingsManager, Func<IControllerLoginApi> controllerLoginApiFactory)
    {
        _currentSetup = setup;
        _settingsManager = settingsManager;
        _controllerLoginApiFactory = controllerLoginApiFactory;
        // Starts in the Due state. ProcessAsync consults it only when the queue is empty in
        // service or web mode, and CreateProfileAsync resets it after a profile is stored.
        _headlessRetryTimer = new RetryTimerIncreasing(interval: 1, threshold: 30, RetryTimer.TimerState.Due);

        // Only enqueues; no I/O happens in the constructor.
        RetrieveSetupAsync();
    }

    /// <summary>
    /// Returns immediately. The retrieval runs later inside ProcessAsync, and in headless modes
    /// ProcessAsync calls this again whenever the retry timer is due.
    /// </summary>
    public void RetrieveSetupAsync()
    {
        _taskProcessingQueue.Enqueue(async () =>
        {
            // Restarted on every attempt, so the next automatic retry is measured from this
            // attempt.
            if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                _headlessRetryTimer.Start(Time.GetTimeInSecondsSinceStart());
            }

            // Needs to be done before actually loading setup, so that new profiles are applied first.
            await ApplyProfileConfigurationsFromDiskCoreAsync().ConfigureAwait(false);

            // Preloading after the disk configurations are applied makes the profile list include
            // any profiles they created.
            await _currentSetup.PreloadAsync().ConfigureAwait(false);

            // ExtractedId is taken through a null-conditional, so a null profile contributes a
            // null id to the list.
            var profileIds = _currentSetup.Profiles
                .Select(p => p?.ExtractedId)
                .ToList();
            var selectedProfileId = _settingsManager.Profile;

            // With no profiles, the stored defaults and the controller URL from settings are the
            // only source.
            if (profileIds.Count == 0)
            {
                Log.Info("No profiles found. Checking stored setup.");
                await InitializeSetupAsync().ConfigureAwait(false);
            }
            else
            {
                // Falls back to the first profile when the stored selection no longer exists, and
                // persists that choice. For example, ids [a, b] with a stored selection of c make
                // a the selection.
                if (!profileIds.Contains(selectedProfileId))
                {
                    var newSelectedProfileId = profileIds.First();
                    _settingsManager.Profile = newSelectedProfileId;
                    selectedProfileId = newSelectedProfileId;
                }

                // This can still be null when the first profile's ExtractedId is null.
                if (selectedProfileId == null)
                {
                    Log.Warn("Selected profile is null. Cannot set null profile.");
                }
                else
                {
                    await _currentSetup.SetProfileAsync(selectedProfileId).ConfigureAwait(false);
                }
            }
        });
        // Raised after the work is queued but before it runs, so listeners can show a pending
        // state.
        OnSetupWillBeUpdated?.Invoke();
    }

    /// <summary>
    /// Builds profiles from the default profile URLs plus the controller URL in settings and
    /// selects one. The outcome, or an error message, is always reported through
    /// OnInitializeSetupResult.
    /// </summary>
    private async Task InitializeSetupAsync()
    {
        // Cleared first, so an error from an earlier attempt is not reported again. CheckProfile
        // and failed creations set it anew.
        _currentSetup.ErrorMessage = null;

        List<string> defaultProfiles = _settingsManager.DefaultProfiles ?? [];
        string? controllerUrl = _settingsManager.ControllerUrl?.ToString();

        // The controller URL is appended even when null, and the filter drops null, empty and
        // invalid entries. CheckProfile records each validation error as a side effect, so with
        // defaults [a] and a null controller URL the list is [a] if a validates.
        var profilesToSetUp = defaultProfiles.Append(controllerUrl)
            .Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x!))
            .ToList();

        if (!profilesToSetUp.Any())
        {
            Log.Info("No setup is stored.");
            // Separates "configured but every entry invalid" from "nothing configured". The ??=
            // keeps the specific error that CheckProfile stored.
            if (defaultProfiles.Any() || !string.IsNullOrEmpty(controllerUrl))
            {
                _currentSetup.ErrorMessage ??= DisplayMessages.InvalidControllerUrl;
                OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
            }
            else
            {
                OnInitializeSetupResult?.Invoke("No profiles configured.");
            }
            return;
        }

        Log.Info("Found stored default profile(s).");

        WillMigrate = true;
        var profiles = new List<Profile>();
        foreach (var profileUrl in profilesToSetUp)
        {
            // A failing URL does not stop the others. Only the last failure's message remains in
            // ErrorMessage.
            try
            {
                var profile = await CreateProfileAsync(profileUrl!).ConfigureAwait(false);
                profiles.Add(profile);
            }
            catch (ErrorMessageException ex)
            {
                _currentSetup.ErrorMessage = ex.ErrorMessage.Message;
            }
        }

        // When every creation failed, nothing is selected and only the error is reported.
        if (profiles.Count > 0)
        {
            await _currentSetup.PreloadAsync().ConfigureAwait(false);
            // if previously selected profile still exists, set current profile to that one
            var profile = profiles.Find(profile => profile.ExtractedId == _settingsManager.Profile) ?? profiles.Last();
            _currentSetup.SetProfile(profile);
        }

        // May carry an error even when some profiles were created.
        OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
    }

    /// <summary>
    /// Returns false and stores the user-friendly message when validation throws UrlException.
    /// Passing the admin-controlled collectives lets validation refuse URLs those collectives
    /// control.
    /// </summary>
    private bool CheckProfile(string url)
    {
        try
        {
            UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives,
                out _);
        }
        catch (UrlException ex)
        {
            if (ex.UserFriendlyError == DisplayMessages.ProfilesControlledByAdmin)
            {
                Log.Warn("Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the configurator tool to re-claim control.");
            }
            else
            {
                Log.Warn(ex.Message);
            }
            _currentSetup.ErrorMessage = ex.UserFriendlyError;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The returned task completes when ProcessAsync runs the item. It is cancelled if
    /// ReloadProfilesForWebAsync drops the item first.
    /// </summary>
    public Task AcceptUserApprovalAsync()
    {
        var completionSource = new TaskCompletionSource();
        EnqueueCancellable(() => {
            _currentSetup.AcceptUserApproval();
            completionSource.SetResult();
            return Task.CompletedTask;
        }, () => completionSource.TrySetCanceled());

        return completionSource.Task;
    }

    /// <summary>
    /// Not queued; it reads the setup directly and can run alongside queued work.
    /// </summary>
    public Task<Profile?> FindProfileAsync(Uri controllerUrl, string identityProviderName)
    {
        return _currentSetup.FindProfileAsync(controllerUrl, identityProviderName);
    }

    /// <summary>
    /// Also bypasses the queue.
    /// </summary>
    public async Task<IList<Profile>> ListProfilesAsync()
    {
        return await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Exceptions from creation go to the returned task, not out of ProcessAsync. On success the
    /// new profile becomes the selection and is synchronized.
    /// </summary>
    public Task<Profile> CreateNewProfileAsync(string url)
    {
        OnSetupWillBeUpdated?.Invoke();

        var taskCompletionSource = new TaskCompletionSource<Profile>();
        EnqueueCancellable(async () =>
        {
            try
            {
                var profile = await CreateProfileAsync(url).ConfigureAwait(false);
                _currentSetup.SetProfile(profile);
                _currentSetup.SynchronizeProfile(profile);

                taskCompletionSource.SetResult(profile);
            }
            catch (Exception ex)
            {
                taskCompletionSource.SetException(ex);
            }
        }, () => taskCompletionSource.TrySetCanceled());
        return taskCompletionSource.Task;
    }

    /// <summary>
    /// Validates the URL against the configuring collectives of existing profiles, initializes the
    /// controller, and stores the profile. UrlException becomes an ErrorMessageException carrying
    /// the user-friendly text, which InitializeSetupAsync catches; other exceptions are logged and
    /// rethrown.
    /// </summary>
    private async Task<Profile> CreateProfileAsync(string url)
    {
        Log.Info("Creating a profile.");

        try
        {
            var profiles = await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false);
            // Only distinct non-empty collective identifiers are passed to validation.
            var configuringCollectives = profiles
                .Select(x => x?.ConfiguringCollective)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();

            var controllerUrl = UrlFormatter.ValidateControllerUrl(url, configuringCollectives!, out var urlConfig);
            // Keeps the SPA flag from the parsed URL config together with the validated URL.
            var controllerUrlWithSpa = new ControllerUrl(controllerUrl, urlConfig.Spa);

            // The login API is disposed at the end of the method. If the factory returns null, the
            // profile is stored without an identity provider and keeps the fingerprint from the
            // URL config.
            using var controllerLoginApi = _controllerLoginApiFactory();
            var identityProvider = default(IdentityProviders.IdentityProvider);
            var clientConfigurator = default(string);
            var caFingerprint = default(string);
            if (controllerLoginApi != null)
            {
                if (urlConfig.IdentityProviderName == null)
                {
                    Log.Warn("URL config identity provider name is null. Cannot initialize controller.");
                }
                else
                {
                    (identityProvider, clientConfigurator, caFingerprint) = await controllerLoginApi
                        .InitializeControllerAsync(controllerUrlWithSpa, urlConfig.CaFingerprint, urlConfig.IdentityProviderName, urlConfig.NextCaFingerprint)
                        .ConfigureAwait(false);
                }
            }

            // Without a configured name, host h and provider p give "h-p"; with no provider the
            // name is "h-".
            var profileName = urlConfig.ProfileName ?? controllerUrl.Host + "-" + identityProvider?.Name;

            // The fingerprint returned by the controller takes precedence over the one in the URL
            // config.
            var profile = new Profile(profileName, controllerUrlWithSpa,
                caFingerprint ?? urlConfig.CaFingerprint,
                identityProvider);

            await _currentSetup.StoreProfileAsync(profile, clientConfigurator).ConfigureAwait(false);
            // A successful store puts the headless retry interval back to its default.
            _headlessRetryTimer.ResetToDefault();
            return profile;
        }
        catch (UrlException ex)
        {
            Log.Info(ex.Message);
            throw new ErrorMessageException(ex.UserFriendlyError);
        }
        catch (Exception ex)
        {
            Log.Warn("Failed to create profile: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Errors are logged and placed on the returned task, so they never escape ProcessAsync.
    /// </summary>
    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        var completionSource = new TaskCompletionSource();

        EnqueueCancellable(async () =>
        {
            try
            {
                await ApplyProfileConfigurationsFromDiskCoreAsync().ConfigureAwait(false);
                completionSource.SetResult();
            }
            catch (Exception exception)
            {
                Log.Error("Failed to apply profile configuration: " + exception.Message);
                completionSource.SetException(exception);
            }
        }, () => completionSource.TrySetCanceled());

        OnSetupWillBeUpdated?.Invoke();
        return completionSource.Task;
    }

    /// <summary>
    /// Reads the stored per-collective configurations and removes them from storage, then applies
    /// each one independently. A failing collective is logged and skipped, and its configuration is
    /// not restored.
    /// </summary>
    private async Task ApplyProfileConfigurationsFromDiskCoreAsync()
    {
        var fetchProfileConfigurationsFromDiskTask = await _currentSetup
            .GetAndDeleteProfileConfigurationsAsync()
            .ConfigureAwait(false);
        foreach (var (configuringCollectiveIdentifier, profileSettings) in fetchProfileConfigurationsFromDiskTask)
        {
            try
            {
                await ApplyProfileConfigurationCoreAsync(profileSettings.ToProfileConfigurations(), configuringCollectiveIdentifier)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Log.Error("Failed to apply profile configuration: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Returns true only when changes were stored for later and the configuration is not silent, so
    /// the caller can prompt the user. When the collective no longer controls profiles, its
    /// fingerprint is removed from the profiles and from the admin list instead.
    /// </summary>
    public async Task<bool> HandleProfileConfigurationAsync(ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        bool applyProfilesDirectly)
    {
        if (!profileSettings.ControlledByAdmin)
        {
            await _currentSetup.RemoveConfiguringCollectiveForCaFingerprintAsync(configuringCollectiveIdentifier.CaFingerprint)
                .ConfigureAwait(false);
            _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives
                ?.RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint) as List<string>;
            return false;
        }

        var configuredProfiles = profileSettings.Profiles.ToProfileConfigurations();
        var profiles = _currentSetup.Profiles;

        try
        {
            // Any non-empty difference between the configuration and the current profiles counts
            // as a change.
            var newProfiles = configuredProfiles.SelectNewProfiles(profiles);
            var updatedProfiles = configuredProfiles.SelectProfilesToBeUpdated(profiles, configuringCollectiveIdentifier.CaFingerprint);
            var addedProfiles = profiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
            var removedProfiles = profiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint);

            if (newProfiles.Any() || updatedProfiles.Any() || addedProfiles.Any() || removedProfiles.Any())
            {
                // Awaiting here waits for the queued application, so this call completes only
                // after ProcessAsync has run that item.
                if (applyProfilesDirectly)
                {
                    await ApplyProfileConfigurationAsync(configuredProfiles, configuringCollectiveIdentifier).ConfigureAwait(false);
                }
                else
                {
                    // Kept for later application through ApplyProfileConfigurationsFromDiskAsync
                    // or the next retrieval.
                    await _currentSetup.StoreProfileConfigurationAsync(configuringCollectiveIdentifier, profileSettings.Profiles).ConfigureAwait(false);
                    return !profileSettings.Silent;
                }
            }
            else
            {
                // When nothing differs, any stored pending configuration is obsolete and is
                // discarded.
                await _currentSetup.DeleteProfileConfigurationsAsync().ConfigureAwait(false);
            }
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException from the selection helpers is absorbed; the method then
            // returns false.
            Log.Error("Failed to receive profile configuration: " + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// The returned task mirrors the outcome. A failure also propagates out of ProcessAsync,
    /// because the queued delegate rethrows.
    /// </summary>
    private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        OnSetupWillBeUpdated?.Invoke();

        var completionSource = new TaskCompletionSource();
        EnqueueCancellable(async () => {
            try
            {
                await ApplyProfileConfigurationCompletableAsync(configuredProfiles, configuringCollectiveIdentifier, completionSource)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // TrySetException is used because the inner method has already faulted the source,
                // and setting it a second time would throw.
                completionSource.TrySetException(exception);
                throw;
            }
        }, () => completionSource.TrySetCanceled());

        return completionSource.Task;
    }

    private async Task ApplyProfileConfigurationCompletableAsync(List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        TaskCompletionSource completionSource)
    {
        try
        {
            await ApplyProfileConfigurationCoreAsync(configuredProfiles, configuringCollectiveIdentifier)
                .ConfigureAwait(false);

            completionSource.SetResult();
        }
        catch (Exception exception)
        {
            completionSource.SetException(exception);
            throw;
        }
    }

    /// <summary>
    /// Sorts profiles into those to initialize, store or remove, then acts in that order and ends
    /// with a preload. Removals are only enqueued, so they take effect after this item within the
    /// same drain.
    /// </summary>
    private async Task ApplyProfileConfigurationCoreAsync(List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {   
        Log.Info("Applying profile configuration from collective");

        // Recorded before any profile work, so the collective counts as controlling even if a
        // later step throws.
        _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives
            .AddIfNotPresent(configuringCollectiveIdentifier.CaFingerprint);
        
        var setupProfiles = await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false);
        var currentProfiles = setupProfiles.ToList();
        var profilesToStore = new List<Profile>();
        var profilesToInitialize = new List<ProfileConfiguration>();
        var newProfiles = configuredProfiles.SelectNewProfiles(currentProfiles);
        var updatedProfiles = configuredProfiles.SelectProfilesToBeUpdated(currentProfiles, configuringCollectiveIdentifier.CaFingerprint);
        var addedProfiles = currentProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
        // Materialized so that user-added profiles missing from the configuration can be appended
        // below.
        var profilesToRemove = currentProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();

        // Apply new profiles.
        profilesToInitialize.AddRange(newProfiles);
        profilesToStore.AddRange(updatedProfiles);

        // Apply user profiles.
        foreach (var addedProfile in addedProfiles)
        {
            var profileConfiguration =
                configuredProfiles.FirstOrDefault(configuredProfile => configuredProfile.IsSameProfileAs(addedProfile));
            if (profileConfiguration == null)
            {
                profilesToRemove.Add(addedProfile);
                continue;
            }
            
            // A user-added profile that the configuration also lists is rebuilt from the
            // configuration without contacting the controller when the identity provider names
            // match, ignoring case. Otherwise it is initialized again; a profile missing from the
            // configuration is removed.
            if (addedProfile?.IdentityProvider?.Name?.Equals(profileConfiguration.IdentityProviderName, StringComparison.InvariantCultureIgnoreCase) is true)
            {
                profilesToStore.Add(new Profile(profileConfiguration, addedProfile.IdentityProvider, configuringCollectiveIdentifier.CaFingerprint));
            }
            else
            {
                profilesToInitialize.Add(profileConfiguration);
            }
        }

        // Apply new profiles
        foreach (var profileConfiguration in profilesToInitialize)
        {
            Log.Info("Initializing new " + profileConfiguration.ToLogString() + ".");
            await InitializeAndStoreProfileAsync(profileConfiguration, configuringCollectiveIdentifier.CaFingerprint)
                .ConfigureAwait(false);
        }

        // Apply removed profiles.
        foreach (var profile in profilesToRemove)
        {
            Log.Info("Adding " + profile?.ToLogString() + " to remove queue.");
            // Only enqueues the removal, because this code already runs inside a queued item.
            RemoveProfileAsync(profile!);
        }

        // Apply updated profile configurations.
        foreach (var profile in profilesToStore)
        {
            Log.Info("Updating " + profile.ToLogString() + ".");
            // Updated profiles are stored without a client configurator.
            await _currentSetup.StoreProfileAsync(profile, null).ConfigureAwait(false);
        }

        // The preload does not yet reflect the queued removals. Stored configurations are then
        // deleted because they have just been applied.
        await _currentSetup.PreloadAsync().ConfigureAwait(false);
        await _currentSetup.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Configurations without a controller URL or identity provider name are logged and skipped.
    /// The fingerprint returned by the controller is discarded, and the profile is tagged with the
    /// collective's fingerprint.
    /// </summary>
    private async Task InitializeAndStoreProfileAsync(ProfileConfiguration profile, string configuringCollectiveIdentifier)
    {
        if (profile.ControllerUrl == null)
        {
            Log.Warn("Configuration profile controller URL is null. Cannot initialize and store profile.");
            return;
        }

        if (profile.IdentityProviderName == null)
        {
            Log.Warn("Configuration profile identity provider name is null. Cannot initialize and store profile.");
            return;
        }

        var deviceName = default(string?);
        using var controllerLoginApi = _controllerLoginApiFactory();
        var identityProvider = default(IdentityProviders.IdentityProvider);
        var clientConfigurator = default(string);
        if (controllerLoginApi != null)
        {
            (identityProvider, clientConfigurator, _) = await controllerLoginApi
                .InitializeControllerAsync(profile.ControllerUrl, profile.CaFingerprint, profile.IdentityProviderName, deviceName)
                .ConfigureAwait(false);
        }

        await _currentSetup.StoreProfileAsync(new Profile(profile, identityProvider, configuringCollectiveIdentifier), clientConfigurator)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The same-profile check runs when the item executes, so it compares against the selection at
    /// that moment rather than at enqueue time.
    /// </summary>
    public void SetProfileAsync(string? profileId)
    {
        OnSetupWillBeUpdated?.Invoke();
        _taskProcessingQueue.Enqueue(async () =>
        {
            if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
            {
                Log.Info("Ignoring profile change to the same profile.");
                return;
            }

            await _currentSetup.SetProfileAsync(profileId).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Re-selects the current profile to reload it. It does nothing when there is no selection, no
    /// id or no grouping.
    /// </summary>
    public void RefreshSelectedProfile()
    {
        if (_currentSetup.SelectedProfile?.ExtractedId == null || _currentSetup.SelectedProfile.Grouping == null)
        {
            return;
        }

        OnSetupWillBeUpdated?.Invoke();
        _taskProcessingQueue.Enqueue(async () =>
        {
            // The selection may have changed between enqueueing and running; this exception
            // propagates out of ProcessAsync.
            if (_currentSetup.SelectedProfile == null)
            {
                throw new NoNullAllowedException("SelectedProfile is null");
            }

            await _currentSetup.SetProfileAsync(_currentSetup.SelectedProfile.ExtractedId).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// True when the most recent UnavailableAt among the current profile's sessions is more than
    /// five minutes ago; for example, 6 minutes gives true and 4 gives false. The difference yields
    /// a non-nullable TimeSpan, so Max throws when there are no sessions.
    /// </summary>
    public bool ShouldTryReconnectOnTokenRenewal()
    {
        var lastUnavailableDate = _currentSetup.GetSessionsForCurrentProfile()
            .Select(s => s.UnavailableAt)
            .Max();

        var now = DateTimeOffset.Now;
        var timeDifference = now - lastUnavailableDate;

        const int maxMinutes = 5;

        return timeDifference.TotalMinutes > maxMinutes;
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        _currentSetup.ResetAllUnavailableAtForCurrentProfileGroup();
    }

    /// <summary>
    /// Only enqueues the removal.
    /// </summary>
    public void RemoveProfileAsync(Profile profile)
    {
        OnSetupWillBeUpdated?.Invoke();
        _taskProcessingQueue.Enqueue(async () =>
        {
            await _currentSetup.RemoveProfileAsync(profile).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Drains the whole queue, including items added during the drain, and raises OnSetupUpdated
    /// after each one. An item that throws propagates out and leaves the rest queued. Returns true
    /// only when the queue is empty and the setup has been created.
    /// </summary>
    public async Task<bool> ProcessAsync(Time currentTime)
    {
        if (!_taskProcessingQueue.IsEmpty)
        {
            while (_taskProcessingQueue.TryDequeue(out var task))
            {
                // Removed before running, so a later reload cannot cancel an item that has already
                // started.
                _pendingCancellations.TryRemove(task, out _);
                await task().ConfigureAwait(false);
                OnSetupUpdated?.Invoke();
            }
        }
        else if (_settingsManager.IsService || _settingsManager.IsWeb)
        {
            // Trying to find controller in network - e.g., waiting for network availability, configuration, or first user login in case of OAuth
            if (!_headlessRetryTimer.IsDue(currentTime))
            {
                return false;
            }
            // The queue is no longer empty, so this call returns false and the retry runs on the
            // next call.
            RetrieveSetupAsync();
        }

        // Loading is cleared only once all queued work has finished.
        if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading)
        {
            _currentSetup.Loading = false;
            OnSetupUpdated?.Invoke();
        }
        return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
    }

    private void EnqueueCancellable(Func<Task> item, Action cancel)
    {
        // The cancel action is registered before the item is queued, so a concurrent drop always
        // finds it.
        _pendingCancellations[item] = cancel;
        _taskProcessingQueue.Enqueue(item);
    }

    /// <summary>
    /// Ignored while loading. Otherwise it discards all pending work and queues a reload; the
    /// reload enqueues a fresh retrieval, which runs next in the same drain.
    /// </summary>
    public void ReloadProfilesForWebAsync()
    {
        if (_currentSetup.Loading)
        {
            return;
        }

        // Pending items are dropped, and callers awaiting their task-completion sources see them
        // cancelled.
        while (_taskProcessingQueue.TryDequeue(out var dropped))
        {
            if (_pendingCancellations.TryRemove(dropped, out var cancel))
            {
                cancel();
            }
        }
        OnSetupWillBeUpdated?.Invoke();

        _taskProcessingQueue.Enqueue(async () =>
        {
            Log.Info("Reloading profiles.");
            await _currentSetup.ReloadProfilesForWebAsync().ConfigureAwait(false);
            RetrieveSetupAsync();
        });
    }
}
