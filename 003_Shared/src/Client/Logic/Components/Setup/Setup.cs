/*
 * Keeps client profiles as JSON in secure storage and keeps the session collection in step with
 * them. Profiles are loaded by ID from storage, parsed, and handed to the session collection,
 * which holds the in-memory profile list, the selected profile and the queued session additions,
 * selections and removals. Most changes follow one order: change the profile object, write its
 * JSON back under its extracted ID, then sync or queue the change in the session collection. It
 * also records user approval, stores CA certificates by controller host, and rewrites stored CA
 * fingerprints when the fingerprint changes.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Web;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

public class Setup
{
    /// <summary>
    /// Loading and queued sessions count only after approval, so without approval this is false
    /// even while Loading is still true.
    /// </summary>
    public bool SetupIsLoading => UserApproval && (Loading || HasPendingSessionCreation);

    public bool UserApproval { get; private set; }

    public string? ErrorMessage { get; set; } = null;
    /// <summary>
    /// True only with approval and at least one profile in the session collection.
    /// </summary>
    public bool Created => UserApproval && Profiles.Any();
    public IEnumerable<ProfileMetaDataContract> ProfileContracts => _sessionCollection.PrioritizedProfileContracts;
    public List<Profiles.Profile> Profiles => _sessionCollection.Profiles;
    public Profiles.Profile? SelectedProfile => _sessionCollection.SelectedProfile;
    public bool AreScriptsDisabled => _settingsManager.AreScriptsDisabled;
    public bool HasPendingVersionUpdate => _settingsManager.HasPendingVersionUpdate;
    /// <summary>
    /// Queued removals do not count as pending; only queued additions and selections do.
    /// </summary>
    private bool HasPendingSessionCreation => _sessionCollection.HasQueuedSessionAdditions() || _sessionCollection.HasQueuedSessionSelections();
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly SessionCollection _sessionCollection;

    /// <summary>
    /// Starts true and nothing in this class sets it back, so SetupIsLoading stays true after
    /// approval until other code clears it.
    /// </summary>
    public bool Loading = true;

    public Setup(ISettingsManager settingsManager, ISecureStorage secureStorage, SessionCollection sessionCollection)
    {
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _sessionCollection = sessionCollection;
        // Read once here; afterwards AcceptUserApproval updates this copy and the setting
        // together.
        UserApproval = _settingsManager.HasUserApproval;
    }

    public void AcceptUserApproval()
    {
        UserApproval = true;
        _settingsManager.HasUserApproval = true;
    }

    public async Task UpdateIdentityProviderAsync(IdentityProvider? identityProvider)
    {
        // The extracted ID is the storage key, so without it nothing can be written back.
        if (SelectedProfile?.ExtractedId == null)
        {
            Log.Info("Selected profile or extracted ID is null. Unable to update identity provider.");
            return;
        }

        _sessionCollection.UpdateIdentityProvider(identityProvider);
        // Runs after the provider update so that the stored JSON is taken from the profile after
        // that update.
        await _secureStorage.StoreProfileAsync(SelectedProfile.ExtractedId, SelectedProfile.ToJsonString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads every stored profile and lets the session collection reconcile its sessions with that
    /// list.
    /// </summary>
    public async Task PreloadAsync() => _sessionCollection.SynchronizeSessions(await FetchAllProfilesAsync().ConfigureAwait(false));

    private async Task<Profiles.Profile?> FetchProfileAsync(string id)
    {
        // A missing entry and JSON that cannot be parsed both give null and the same log line.
        if (await _secureStorage.LoadProfileAsync(id).ConfigureAwait(false) is not { } json || json.ToProfileSafe() is not { } profile)
        {
            Log.Info($"Failed to find profile with ID '{id}'.");
            return null;
        }
        return profile;
    }

    public async Task SetProfileAsync(string id)
    {
        try
        {
            // An unknown ID returns quietly, without changing the selection or the startup
            // profile.
            if (await FetchProfileAsync(id).ConfigureAwait(false) is not { } profile)
            {
                return;
            }
            SetProfile(profile);
            if (_sessionCollection.StartupProfile is null)
            {
                // Only the first profile restored becomes the startup profile; later calls leave
                // it unchanged.
                _sessionCollection.StartupProfile = profile;
            }
        }
        catch (Exception e) when (e is ArgumentNullException or ErrorMessageException or FormatException or NotSupportedException or UrlException)
        {
            Log.Error($"Restore invalid profile (ID: {id}): {e.Message}.");
        }
    }

    public void SetProfile(Profiles.Profile profile)
    {
        // The ID is saved to settings first; the session switch is only queued and shows up as
        // pending in SetupIsLoading until the collection handles it.
        _settingsManager.Profile = profile.ExtractedId;
        _sessionCollection.QueueSessionSelection(profile);
    }

    public List<ISessionLogic> GetSessionsForCurrentProfile()
    {
        var profile = _sessionCollection.SelectedProfile;
        // A session matches when both profiles have groupings with the same group ID, or when the
        // extracted IDs are equal. For example, with the selected profile in group G1, a session
        // whose profile is also in G1 matches even with a different ID. With no selected profile,
        // sessions whose profile or ID is null match.
        return _sessionCollection.SessionLogics
            .Where(s => (s.Profile?.Grouping is not null && profile?.Grouping is not null && s.Profile.Grouping.GroupId == profile.Grouping.GroupId) || s.Profile?.ExtractedId == profile?.ExtractedId)
            .ToList();
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup() => GetSessionsForCurrentProfile()
        .ForEach(s =>
        {
            // Resets every session in the group, not only the selected one.
            s.UnavailableAt = DateTimeOffset.MinValue;
            s.ClearLoginErrorMessage();
        });

    /// <summary>
    /// Wraps the single profile in a one-element list for the metadata sync.
    /// </summary>
    public void SynchronizeProfile(Profiles.Profile profile) => _sessionCollection.SynchronizeProfilesMetadata([profile]);

    public async Task RemoveProfileAsync(Profiles.Profile? profile)
    {
        if (profile is null)
        {
            Log.Warn("Not possible to remove non existing profiles");
            return;
        }
        Log.Info($"Removing {profile.ToLogString()}.");
        if (profile.ExtractedId is null)
        {
            Log.Warn("Profile extracted ID is null. Unable to remove profile.");
            return;
        }
        // Steps run in order and each check returns early, so later removals, including the queued
        // session removal, happen only when the earlier keys exist.
        await _secureStorage.RemoveProfileAsync(profile.ExtractedId).ConfigureAwait(false);
        if (!_settingsManager.IsService)
        {
            // Credentials are removed only when not running as a service.
            await _secureStorage.RemoveCredentialsAsync(profile.ExtractedId).ConfigureAwait(false);
        }
        if (profile.IdentityProvider?.Name is null)
        {
            Log.Warn("Profile identity provider or its name is null. Unable to remove OIDC refresh token.");
            return;
        }
        await _secureStorage.RemoveOidcRefreshTokenAsync(profile.IdentityProvider.Name).ConfigureAwait(false);
        _sessionCollection.QueueSessionRemoval(profile);
    }

    public async Task<List<Profiles.Profile>> FetchAllProfilesAsync()
    {
        List<string> ids = await _secureStorage.FetchProfileIdsAsync().ConfigureAwait(false);
        List<string?> loaded = [];
        // IDs are loaded one at a time. An entry that cannot be loaded is still added as null and
        // passed on to ToProfilesSafe.
        foreach (var id in ids)
        {
            loaded.Add(await _secureStorage.LoadProfileAsync(id).ConfigureAwait(false));
        }
        return loaded.ToProfilesSafe();
    }

    public async Task StoreProfileAsync(Profiles.Profile profile, string? newCertificate)
    {
        try
        {
            var profiles = await FetchAllProfilesAsync().ConfigureAwait(false);
            // The name is checked against the stored profiles, so a duplicate name is changed
            // before saving.
            profile.RenameIfExists(profiles);
            if (profile.IdentityProvider is IRememberMe rememberMeIdentityProvider)
            {
                Profiles.Profile? existingProfile = profiles.FirstOrDefault(p => p?.ExtractedId == profile.ExtractedId);
                // The flag is carried over from a stored profile with the same ID; if there is
                // none, or its provider does not remember, the setting's default is used.
                rememberMeIdentityProvider.RememberMe = (existingProfile?.IdentityProvider as IRememberMe)?.RememberMe ?? _settingsManager.DefaultRememberMe;
            }

            await _secureStorage.StoreProfileAsync(profile.ExtractedId, profile.ToJsonString()).ConfigureAwait(false);
        }
        catch (Exception e) when (e is ArgumentNullException or FormatException or UrlException)
        {
            Log.Error("Failed to store profile: " + e.Message + ".");
        }

        if (newCertificate is null)
        {
            return;
        }
        if (profile.ControllerUrl?.Url?.Host == null)
        {
            Log.Warn("Profile controller URL invalid or null. Cannot store CA certificate.");
            return;
        }
        // The certificate is keyed by the controller host, so profiles on the same host share one
        // certificate.
        await _secureStorage.StoreCaCertificateAsync(profile.ControllerUrl.Url.Host, newCertificate).ConfigureAwait(false);
    }

    public async Task<Profiles.Profile?> FindProfileAsync(Uri controllerUrl, string identityProviderName)
    {
        foreach (var profile in await FetchAllProfilesAsync().ConfigureAwait(false))
        {
            // Needs an equal controller URL and an exact, case-sensitive provider name; the first
            // match in storage order is returned.
            if (profile?.ControllerUrl?.Url != null && profile.ControllerUrl.Url.Equals(controllerUrl))
            {
                if (profile.IdentityProvider?.Name == identityProviderName)
                {
                    return profile;
                }
            }
        }
        return null;
    }

    public Task StoreProfileConfigurationAsync(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract>? profiles) =>
        _secureStorage.StoreProfileConfigurationAsync(configuringCollectiveIdentifier.ToString(), (profiles ?? []).ToJson());

    /// <summary>
    /// The configurations read here are thrown away; only the delete matters.
    /// </summary>
    public async Task DeleteProfileConfigurationsAsync() => await _secureStorage.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false);

    public async Task RemoveConfiguringCollectiveForCaFingerprintAsync(string caFingerprint)
    {
        // Works on the in-memory profiles, clearing the field on each object and then rewriting
        // its stored JSON.
        foreach (var profile in Profiles.Where(profile => profile?.ConfiguringCollective == caFingerprint))
        {
            if (profile?.ExtractedId is null)
            {
                Log.Warn("Profile or extracted ID is null. Cannot store profile.");
                continue;
            }
            Log.Info($"Removing ConfiguringCollective from {profile.ToLogString()}.");
            profile.ConfiguringCollective = null;
            await _secureStorage.StoreProfileAsync(profile.ExtractedId, profile.ToJsonString()).ConfigureAwait(false);
        }
    }

    public async Task<IEnumerable<(ConfiguringCollectiveIdentifier, List<ProfileContract>)>> GetAndDeleteProfileConfigurationsAsync()
    {
        List<(ConfiguringCollectiveIdentifier CollectiveId, List<ProfileContract> ProfileContract)> result = [];
        // Entries are deleted when read, so one that fails to parse is logged and lost, not kept
        // for a later try.
        foreach (var (key, profilesJson) in await _secureStorage.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false))
        {
            try
            {
                List<ProfileContract> profiles = profilesJson.ToArray<ProfileContract>();
                result.Add((new ConfiguringCollectiveIdentifier(key), profiles));
            }
            catch (Exception e) when (e is FormatException or JsonException)
            {
                Log.Error("Failed to apply profile configuration: " + e.Message);
            }
        }
        return result;
    }

    public async Task ClearRememberMeAsync()
    {
        if (SelectedProfile?.ExtractedId is null)
        {
            Log.Warn("Selected profile or its extracted ID is null. Cannot store profile.");
            return;
        }
        // Providers that do not implement IRememberMe are left as they are, with nothing stored.
        if (SelectedProfile.IdentityProvider is not IRememberMe rememberMe)
        {
            return;
        }

        rememberMe.RememberMe = false;
        // This cast holds because the object came from SelectedProfile.IdentityProvider.
        var idp = (IdentityProvider)rememberMe;
        _sessionCollection.UpdateIdentityProvider(idp);
        await _secureStorage.StoreProfileAsync(SelectedProfile.ExtractedId, SelectedProfile.ToJsonString()).ConfigureAwait(false);
    }

    public async Task MigrateProfilesCaFingerprintsAsync(string currentCaCertificateFingerprint, string nextCaCertificateFingerprint)
    {
        var profiles = await FetchAllProfilesAsync().ConfigureAwait(false);
        var profileUpdated = false;
        foreach (var profile in profiles)
        {
            var profileCaFingerprintUpdated = false;
            // The match ignores case under the invariant culture: a current value "AB12" matches a
            // stored "ab12". Both the CA fingerprint and the configuring collective are checked
            // and rewritten.
            if (currentCaCertificateFingerprint.Equals(profile?.CaFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                profile!.CaFingerprint = nextCaCertificateFingerprint;
                profileCaFingerprintUpdated = true;
            }
            if (currentCaCertificateFingerprint.Equals(profile?.ConfiguringCollective, StringComparison.InvariantCultureIgnoreCase))
            {
                profile!.ConfiguringCollective = nextCaCertificateFingerprint;
                profileCaFingerprintUpdated = true;
            }
            if (profileCaFingerprintUpdated)
            {
                if (profile?.ExtractedId is null)
                {
                    Log.Warn("Profile or its extracted ID is null. Cannot store profile.");
                    continue;
                }
                profileUpdated = true;
                await _secureStorage.StoreProfileAsync(profile.ExtractedId, profile.ToJsonString()).ConfigureAwait(false);
            }
        }
        // The session sync and the clearing of configurations happen only if at least one profile
        // was written back.
        if (!profileUpdated)
        {
            return;
        }
        _sessionCollection.SynchronizeProfilesMetadata(profiles);
        // All pending profile configurations are deleted after migration, without being applied.
        await _secureStorage.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false);
    }

    public async Task ReloadProfilesForWebAsync()
    {
        // Storage is wiped before the sessions are cleared.
        await _secureStorage.WipeAsync().ConfigureAwait(false);
        await _sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
    }
}
