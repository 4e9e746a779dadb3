/*
 * Tracks the client's live sessions alongside three concurrent queues of pending selections,
 * additions and removals, which callers drain one entry at a time through the TryDequeue methods.
 * SynchronizeSessions compares an incoming profile list with the live sessions: it queues new
 * profiles as additions, queues a removal plus an addition when a session needs a reload, and
 * otherwise patches the metadata in place. Profiles are ranked by configuring collective
 * (descending), then priority, then name. That ranking builds the outgoing profile contracts and
 * picks the profile to start with. Setting CurrentSessionLogic raises OnSessionChanging before the
 * new value is stored.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Outgoing = Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

namespace Shared.Client.Logic.Components.Session
{
    public class SessionCollection
    {
        private ISessionLogic _currentSessionLogic;
        /// <summary>
        /// Keyed by ExtractedId, so a second selection for the same id replaces the first and its
        /// timestamp, moving it behind older entries in the oldest-first order of
        /// TryDequeueProfile.
        /// </summary>
        private readonly ConcurrentDictionary<string, (Profile profile,DateTimeOffset timestamp)> _queuedSessionSelections = new();
        private readonly ConcurrentDictionary<string, (Profile profile, DateTimeOffset timestamp)> _queuedSessionAdditions = new();
        /// <summary>
        /// A plain queue of session objects, so unlike the two dictionaries it does not collapse
        /// repeats of the same session.
        /// </summary>
        private readonly ConcurrentQueue<ISessionLogic> _queuedSessionRemovals = new();
        public readonly List<ISessionLogic> SessionLogics = [];
        public event Action<ISessionLogic> OnSessionChanging;
        public event StartProfileSwitchDelegate OnStartProfileSwitch;
        public ISessionLogic CurrentSessionLogic
        {
            get => _currentSessionLogic;
            set
            {
                // Handlers get the incoming session as the argument while the getter still returns
                // the outgoing one.
                OnSessionChanging?.Invoke(value);
                _currentSessionLogic = value;
            }
        }
        /// <summary>
        /// Keeps one session per group name, or per profile name when there is no grouping. It
        /// prefers the current session, then a suspended one, then the first. Because an empty
        /// collective sorts lowest and the order is descending, collectives "B", "A" and none come
        /// out in that order before priority and name decide ties.
        /// </summary>
        private IEnumerable<ISessionLogic> PrioritizedSessionLogics => SessionLogics
            .GroupBy(x => x.Profile?.Grouping?.GroupName ?? x.Profile?.Name)
            .Select(x => x.FirstOrDefault(y => y == CurrentSessionLogic)
                         ?? x.FirstOrDefault(y => GetSessionState(y) == SessionState.Suspended)
                         ?? x.First())
            .OrderByDescending(profileLogic => profileLogic.Profile?.ConfiguringCollective ?? "",
                StringComparer.InvariantCultureIgnoreCase)
            .ThenBy(profileLogic => profileLogic.Profile?.Priority)
            .ThenBy(profileLogic => profileLogic.Profile?.Name,
                StringComparer.InvariantCultureIgnoreCase);

        public Profile StartupProfile { get; set; }
        /// <summary>
        /// Distinct uses Profile equality, so a queued profile equal to a live session's profile is
        /// listed once.
        /// </summary>
        public List<Profile> Profiles => SessionLogics
            .Select(logic => logic.Profile)
            .Concat(_queuedSessionSelections.Values.Select(x => x.profile))
            .Concat(_queuedSessionAdditions.Values.Select(x => x.profile))
            .Distinct()
            .ToList();
        /// <summary>
        /// Lists every known profile sharing a group id, including profiles still waiting in the
        /// selection or addition queues.
        /// </summary>
        public Dictionary<Guid, List<Outgoing.Contracts.ProfileGroupInformation>> ProfileGroups =>
            Profiles
                .Where(x => x?.Grouping != null)
                .GroupBy(x => x?.Grouping?.GroupId)
                .ToDictionary(
                    x => x.Key ?? Guid.Empty,
                    x => x.Select(x => new Outgoing.Contracts.ProfileGroupInformation
                    { 
                        ProfileId = x?.ExtractedId,
                        ProfileName = x?.Name,
                        Weight = x?.Grouping?.Weight ?? 0
                    }).ToList()
                );
        /// <summary>
        /// Evaluated lazily on each enumeration. For every grouped profile the whole ProfileGroups
        /// dictionary is rebuilt, and its GroupId key exists because that profile is itself part of
        /// Profiles.
        /// </summary>
        public IEnumerable<Outgoing.Contracts.ProfileMetaDataContract> PrioritizedProfileContracts =>
            PrioritizedSessionLogics.Select(profileLogic =>
                {
                    var profile = profileLogic.Profile;
                    return new Outgoing.Contracts.ProfileMetaDataContract
                    {
                        Id = profile?.ExtractedId,
                        Name = profile?.Grouping?.GroupName ?? profile?.Name,
                        State = GetSessionState(profileLogic),
                        Server = profile?.ControllerUrl?.Url?.Host,
                        Idp = profile?.IdentityProvider?.Name,
                        ConfiguredByAdmin = !string.IsNullOrEmpty(profile?.ConfiguringCollective),
                        ProfilesInGroup = profile?.Grouping == null ? null : ProfileGroups[profile.Grouping.GroupId]
                    };
                });

        public Profile SelectedProfile => CurrentSessionLogic?.Profile;

        /// <summary>
        /// Compares by ExtractedId rather than by reference, so a different session object whose
        /// profile has the selected id still reports Active. When nothing is selected, a profile
        /// with a null id also matches.
        /// </summary>
        private SessionState GetSessionState(ISessionLogic sessionLogic)
        {
            if (SelectedProfile?.ExtractedId == sessionLogic.Profile?.ExtractedId)
                return SessionState.Active;

            if (sessionLogic.ConnectionStatus != SessionConnectionStatus.Available)
                return SessionState.Suspended;

            return SessionState.Idle;
        }

        public void QueueSessionRemoval(Profile profile)
        {
            // Pending selections and additions are cancelled first, so a profile that was queued
            // but never turned into a session is dropped without needing one. The profile itself
            // must not be null.
            var removedSelection = profile.ExtractedId != null && _queuedSessionSelections.TryRemove(profile.ExtractedId, out _);
            var removedAddition = profile.ExtractedId != null && _queuedSessionAdditions.TryRemove(profile.ExtractedId, out _);

            var sessionLogic = SessionLogics.FirstOrDefault(logic => logic.Profile?.Equals(profile) ?? false);
            if (sessionLogic == null)
            {
                if (!removedSelection && !removedAddition)
                {
                    // Warns only when the profile was found neither among the sessions nor in
                    // either queue.
                    Log.Warn($"The profile attempted to be removed ({profile.ToLogString()}) doesn't exist.");
                }
                return;
            }

            _queuedSessionRemovals.Enqueue(sessionLogic);
        }
        public void QueueSessionSelection(Profile profile)
        {
            // Raised before any check, so handlers run even when the profile is null or the
            // selection is later refused.
            OnStartProfileSwitch?.Invoke();
            if (profile == null)
            {
                return;
            }

            // Ensure this profile was not queued for removal
            if (!_queuedSessionRemovals.All(logic => logic?.Profile != null && !logic.Profile.Equals(profile)))
            {
                // A pending removal whose session has a null profile also blocks the selection,
                // because All needs every entry to hold a different, non-null profile. An empty
                // removal queue lets the selection through.
                return;
            }
            // A profile without an ExtractedId is dropped without a log entry.
            if (profile.ExtractedId != null)
                _queuedSessionSelections[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Removals come out in the order they were queued.
        /// </summary>
        public bool TryDequeueSessionRemoval(out ISessionLogic session) =>
            _queuedSessionRemovals.TryDequeue(out session);

        public bool TryDequeueSessionAddition(out Profile profile) =>
            TryDequeueProfile(_queuedSessionAdditions, out profile);

        public bool TryDequeueSessionSelection(out Profile profile) =>
            TryDequeueProfile(_queuedSessionSelections, out profile);

        public bool HasQueuedSessionSelections() => !_queuedSessionSelections.IsEmpty;
        
        public bool HasQueuedSessionAdditions() => !_queuedSessionAdditions.IsEmpty;

        public Profile GetFirstPrioritizedProfile() => GetFirstPrioritizedProfile(StartupProfile);

        /// <summary>
        /// Candidates are queued additions and live sessions, not queued selections. The result is
        /// the first ranked profile in the current profile's group, else the first sharing its
        /// collective, else the top-ranked profile. For example, if the current profile has no
        /// grouping and collective "A", the highest-ranked profile from "A" wins even when another
        /// collective ranks higher.
        /// </summary>
        public Profile GetFirstPrioritizedProfile(Profile currentProfile)
        {
            var prioritizedProfiles = _queuedSessionAdditions.Values.Select(x => x.profile)
                .Concat(SessionLogics.Select(x => x.Profile))
                .OrderByDescending(profile => profile?.ConfiguringCollective ?? "",
                    StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(profile => profile?.Priority ?? 0)
                .ThenBy(profile => profile?.Name ?? "",
                    StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            // Falls back to the CA fingerprint, the same fallback GetConfigureCollectiveProfile
            // applies to each candidate, so profiles without a collective match on fingerprint.
            var currentCollective = currentProfile?.ConfiguringCollective ?? currentProfile?.CaFingerprint;

            return GetCurrentGroupingProfile(prioritizedProfiles, currentProfile)
                ?? GetConfigureCollectiveProfile(prioritizedProfiles, currentCollective)
                ?? prioritizedProfiles.FirstOrDefault();
        }

        private Profile GetCurrentGroupingProfile(List<Profile> prioritizedProfiles, Profile currentProfile)
        {
            // Yields null whenever currentProfile has no grouping, since the condition then fails
            // for every candidate.
            return prioritizedProfiles.FirstOrDefault(x => 
                currentProfile?.Grouping != null && x?.Grouping?.GroupId == currentProfile.Grouping.GroupId);
        }

        private Profile GetConfigureCollectiveProfile(List<Profile> prioritizedProfiles, string currentCollective)
        {
            return prioritizedProfiles.FirstOrDefault(x => 
                currentCollective != null && (x?.ConfiguringCollective ?? x?.CaFingerprint) == currentCollective);
        }

        public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
        {
            // An ungrouped profile is matched by Equals. A grouped one returns every live session
            // with the same GroupId. The out list is never null, even when the result is false.
            if (profile.Grouping == null)
            {
                var result = TryGetSessionLogic(profile, out var sessionLogic);
                sessionLogics = sessionLogic != null ? [sessionLogic] : [];
                return result;
            } 
            
            sessionLogics = SessionLogics
                .Where(logic => profile.Grouping.GroupId == logic.Profile?.Grouping?.GroupId)
                .ToList();
                
            return sessionLogics.Any();
        }
        
        public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
        {
            sessionLogic = SessionLogics
                .Find(otherProfileLogic => otherProfileLogic.Profile?.Equals(profile) ?? false);

            return sessionLogic != null;
        }

        public void UpdateIdentityProvider(IdentityProvider provider)
        {
            SelectedProfile?.UpdateIdentityProvider(provider);
        }
        /// <summary>
        /// Copies metadata onto the matching live profile objects in place. Unlike
        /// SynchronizeSessions, it also copies Name and the SPA URL, and it never queues a reload
        /// or adds profiles that are not already live.
        /// </summary>
        public void SynchronizeProfilesMetadata(List<Profile> profiles)
        {
            foreach (var profile in profiles)
            {
                if (profile == null)
                {
                    Log.Info($"Profile is null; cannot synchronize metadata. Skipping.");
                    continue;
                }

                if (!TryGetSessionLogic(profile, out var sessionLogic))
                {
                    Log.Info($"'{profile.Name}' is a new profile, no need to synchronize metadata.");
                    continue;
                }

                if (sessionLogic?.Profile != null)
                {
                sessionLogic.Profile.CaFingerprint = profile.CaFingerprint;
                sessionLogic.Profile.ConfiguringCollective = profile.ConfiguringCollective;
                sessionLogic.Profile.Priority = profile.Priority;
                sessionLogic.Profile.Grouping = profile.Grouping;
                sessionLogic.Profile.Name = profile.Name;

                if (sessionLogic.Profile.ControllerUrl != null)
                {
                    // The SPA URL is copied only into an existing ControllerUrl; an incoming
                    // profile without one clears it to null.
                    sessionLogic.Profile.ControllerUrl.Spa = profile.ControllerUrl?.Spa;
                }
            }
        }
        }

        public void SynchronizeSessions(List<Profile> profiles)
        {
            foreach (var profile in profiles)
            {
                if (profile == null)
                {
                    Log.Info($"Profile is null; cannot synchronize sessions. Skipping.");
                    continue;
                }

                if (profile.ExtractedId == null)
                {
                    Log.Warn($"Profile's extracted ID is null. Skipping.");
                    continue;
                }

                if (!TryGetSessionLogic(profile, out var sessionLogic))
                {
                    // A profile with no live session is queued for creation, replacing any earlier
                    // pending addition with the same id.
                    _queuedSessionAdditions[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
                    continue;
                }

                // A reload queues the old session for removal and the new profile for addition.
                // When the old one was current, the new profile is also queued as a selection so
                // it becomes current once created.
                if (sessionLogic != null && sessionLogic.Profile != null && sessionLogic.Profile.SessionNeedsReload(profile))
                {
                    _queuedSessionRemovals.Enqueue(sessionLogic);
                    _queuedSessionAdditions[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
                    if (CurrentSessionLogic != null && CurrentSessionLogic.Profile?.Equals(profile) == true)
                    {
                        _queuedSessionSelections[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
                    }
                    continue;
                }

                if (sessionLogic?.Profile != null)
                {
                    // Otherwise the live profile is patched in place, leaving its Name and
                    // ControllerUrl unchanged.
                    sessionLogic.Profile.CaFingerprint = profile.CaFingerprint;
                    sessionLogic.Profile.Priority = profile.Priority;
                    sessionLogic.Profile.ConfiguringCollective = profile.ConfiguringCollective;
                    sessionLogic.Profile.Grouping = profile.Grouping;
                }
            }
        }

        public async Task ClearSessionsAsync()
        {
            Log.Info($"Clearing sessions.");

            // Disposes one session at a time in list order. The list is cleared only after every
            // disposal finishes, so an exception leaves all sessions in it. The pending queues are
            // not touched.
            foreach (var sessionLogic in SessionLogics)
            {
                await sessionLogic.DisposeAsync().ConfigureAwait(false);
            }
            SessionLogics.Clear();
        }

        private static bool TryDequeueProfile(ConcurrentDictionary<string, (Profile profile, DateTimeOffset timestamp)> collection, out Profile profile)
        {
            // Works on a snapshot and takes the entry with the oldest timestamp.
            var entry = collection
                .ToList()
                .OrderBy(x => x.Value.timestamp)
                .FirstOrDefault();

            // An empty snapshot yields the default pair, which signals that there is nothing to
            // dequeue.
            if (entry.Equals(default(KeyValuePair<string, (Profile profile, DateTimeOffset timestamp)>)))
            {
                profile = null;
                return false;
            }

            profile = entry.Value.profile;
            // This TryRemove overload removes the entry only while its key and value still match
            // the snapshot, so an entry replaced meanwhile stays queued. An entry holding a null
            // profile is removed but reported as false.
            collection.TryRemove(entry);
            return profile != null;
        }
    }
}
