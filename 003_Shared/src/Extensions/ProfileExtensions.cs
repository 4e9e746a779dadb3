/*
 * Compares configured profiles (ProfileConfiguration) with the profiles currently held (Profile)
 * to decide which configured ones are new, which current ones must be rebuilt from configuration,
 * which were added outside configuration, and which should be removed. The selectors that take a
 * configuration run EnsureValid when they are called, unless they return early on null input.
 * SelectNewProfiles and SelectProfilesToBeUpdated first filter the current profiles through
 * GetValidCurrentProfiles. Filtering itself runs lazily through the returned LINQ sequences.
 * Ownership is decided by comparing a collective CA fingerprint, case-insensitively, against
 * ConfiguringCollective or CaFingerprint. The same class also parses profile JSON tolerantly and
 * gives new profiles free names with numeric suffixes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Extensions
{
    public static class ProfileExtensions
    {
        /// <summary>
        /// Returns configured profiles that match none of the usable current profiles under
        /// IsSameProfileAs. With no current list, every configured profile counts as new and the
        /// configuration is returned without validation.
        /// </summary>
        public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this List<ProfileConfiguration> configuredProfiles, List<Profile> currentProfiles)
        {
            if (currentProfiles == null)
            {
                return configuredProfiles;
            }

            EnsureValid(configuredProfiles);
            var cleanedCurrentProfiles = GetValidCurrentProfiles(currentProfiles);

            // Current profiles lacking an identity provider name or controller URL were dropped,
            // so a configured profile that matches only such an entry is still reported as new.
            return configuredProfiles.Where(configuredProfile => !cleanedCurrentProfiles.Any(configuredProfile.IsSameProfileAs));
        }

        /// <summary>
        /// Pairs configured and current profiles by ExtractedId and returns a fresh Profile for
        /// each owned pair whose stored state differs from configuration. Each result is built from
        /// the configured profile, the current profile's IdentityProvider and the fingerprint.
        /// </summary>
        public static IEnumerable<Profile> SelectProfilesToBeUpdated(this List<ProfileConfiguration> configuredProfiles, List<Profile> currentProfiles, string configuringCollectiveCaFingerprint)
        {
            // The fingerprint is checked before the null lists, so a missing fingerprint throws
            // even when there is nothing to compare.
            if (string.IsNullOrEmpty(configuringCollectiveCaFingerprint))
            {
                throw new ArgumentNullException(nameof(configuringCollectiveCaFingerprint), "No configuring collective identifier. Please contact support.");
            }

            if (configuredProfiles == null || currentProfiles == null)
            {
                return [];
            }

            EnsureValid(configuredProfiles);
            var cleanedCurrentProfiles = GetValidCurrentProfiles(currentProfiles);

            // This is an inner join: configured profiles without a current counterpart are
            // skipped, and a current id present twice yields two results. A profile owned only
            // through its CaFingerprint, with a null ConfiguringCollective, passes the ownership
            // test but is never returned, because the private SessionNeedsReload reports false for
            // it.
            return from x in configuredProfiles
                   join y in cleanedCurrentProfiles on x.ExtractedId equals y?.ExtractedId
                   select (configuredProfile: x, currentProfile: y) into x
                   where x.currentProfile != null
                   where OwnedByCurrentCollective(x.currentProfile, configuringCollectiveCaFingerprint)
                   where SessionNeedsReload(x.currentProfile, x.configuredProfile, configuringCollectiveCaFingerprint)
                   select new Profile(x.configuredProfile, x.currentProfile?.IdentityProvider, configuringCollectiveCaFingerprint);
        }

        /// <summary>
        /// Returns current profiles carrying no ConfiguringCollective whose CA fingerprint
        /// (case-insensitive) or controller host matches the given collective. These are profiles
        /// tied to this collective but lacking its configuration stamp. The identifier and its host
        /// and fingerprint must all be present, or it throws.
        /// </summary>
        public static IEnumerable<Profile> SelectProfilesAddedByUser(this IEnumerable<Profile> currentProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
        {
            if (configuringCollectiveIdentifier == null)
            {
                throw new ArgumentNullException(nameof(configuringCollectiveIdentifier), "No controller identifier. Please contact support.");
            }

            if (configuringCollectiveIdentifier.UrlHost == null)
            {
                throw new ArgumentNullException("UrlHost", "No controller URL. Please contact support.");
            }

            if (configuringCollectiveIdentifier.CaFingerprint == null)
            {
                throw new ArgumentNullException(
                    nameof(configuringCollectiveIdentifier.CaFingerprint),
                    "No configuring collective identifier. Please contact support.");
            }

            return currentProfiles.Where(currentProfile => string.IsNullOrEmpty(currentProfile?.ConfiguringCollective)
                                                           && (string.Equals(configuringCollectiveIdentifier.CaFingerprint, currentProfile?.CaFingerprint, StringComparison.InvariantCultureIgnoreCase)
                                                               || configuringCollectiveIdentifier.UrlHost.Equals(currentProfile?.ControllerUrl?.Url?.Host))
            );
        }

        /// <summary>
        /// Returns current profiles stamped with this collective that no configured profile matches
        /// under IsSameProfileAs. A null configuration selects every profile the collective
        /// stamped, and this early path runs before both EnsureValid and the fingerprint check.
        /// </summary>
        public static IEnumerable<Profile> SelectRemovedProfiles(this IEnumerable<Profile> currentProfiles, List<ProfileConfiguration> configuredProfiles, string configuringCollectiveCaFingerprint)
        {
            if (configuredProfiles == null)
            {
                return currentProfiles
                    .Where(currentProfile => string.Equals(currentProfile?.ConfiguringCollective, configuringCollectiveCaFingerprint, StringComparison.InvariantCultureIgnoreCase));
            }

            EnsureValid(configuredProfiles);

            if (string.IsNullOrEmpty(configuringCollectiveCaFingerprint))
            {
                throw new ArgumentNullException(nameof(configuringCollectiveCaFingerprint), "No configuring collective identifier. Please contact support.");
            }

            return currentProfiles
                .Where(currentProfile => string.Equals(currentProfile?.ConfiguringCollective, configuringCollectiveCaFingerprint, StringComparison.InvariantCultureIgnoreCase)
                                         && !configuredProfiles.Any(configuredProfile => configuredProfile.IsSameProfileAs(currentProfile))
                );
        }

        /// <summary>
        /// Passes each contract its 1-based position in the sequence, so three contracts get 1, 2
        /// and 3. A null sequence yields an empty list.
        /// </summary>
        public static List<ProfileConfiguration> ToProfileConfigurations(this IEnumerable<ProfileContract> profiles)
        {
            return (profiles ?? Array.Empty<ProfileContract>()).Select((profile, index) => new ProfileConfiguration(profile, index + 1)).ToList();
        }

        /// <summary>
        /// Blank and unparseable strings are dropped, so despite the nullable element type the list
        /// holds no nulls. A null sequence makes Select throw.
        /// </summary>
        public static List<Profile?> ToProfilesSafe(this IEnumerable<string> profileJsons)
        {
            return profileJsons.Select(ToProfileSafe).Where(s => s != null).ToList();
        }

        /// <summary>
        /// Blank input returns null without logging. Parse errors of the types ParseJsonSafe
        /// catches also return null, and any other exception propagates.
        /// </summary>
        public static Profile? ToProfileSafe(this string profileJson)
        {
            return string.IsNullOrWhiteSpace(profileJson) ? null : ParseJsonSafe(profileJson, Profile.CreateFromJson);
        }

        /// <summary>
        /// A current profile without a Spa always needs a reload. Otherwise the result is false
        /// only when name, controller URL, Spa and identity provider name all agree.
        /// </summary>
        public static bool SessionNeedsReload(this Profile current, Profile incoming)
        {
            if (current.ControllerUrl?.Spa == null)
            {
                Log.Info("Updating profile spa key.");
                return true;
            }

            var nameMatches = current.Name == incoming.Name;
            // Null when the current profile has no controller URL, which the check below treats as
            // a match, so only a present current URL can force a reload.
            bool? controllerMatches = current.ControllerUrl?.Url?.Equals(incoming.ControllerUrl?.Url);
            // current.ControllerUrl.Spa is known to be non-null from the first check.
            var spaMatches = current.ControllerUrl.Spa.Equals(incoming.ControllerUrl?.Spa);
            // Two null provider names count as a match.
            var idpMatches = current.IdentityProvider?.Name == incoming.IdentityProvider?.Name;

            if (nameMatches && (controllerMatches == null || controllerMatches.Value) && spaMatches && idpMatches)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gives newProfile a name not used by the other profiles, working on the group name for
        /// grouped profiles and on Name otherwise. A grouped profile whose GroupId already appears
        /// in the list adopts the first such profile's group name instead of being renamed.
        /// </summary>
        public static void RenameIfExists(this Profile newProfile, List<Profile> existingProfiles)
        {
            // Other profiles contribute their group name when grouped, else their name. Excluding
            // newProfile by Equals keeps it from clashing with itself.
            var existingNames = existingProfiles
                .Where(x => x != null && !x.Equals(newProfile))
                .Select(x => x?.Grouping?.GroupName ?? x?.Name)
                .ToHashSet();

            if (newProfile.Grouping != null)
            {
                var group = existingProfiles.FirstOrDefault(x => x?.Grouping?.GroupId == newProfile.Grouping.GroupId);
                if (group != null)
                {
                    newProfile.Grouping.GroupName = group.Grouping?.GroupName;
                }
                else if (newProfile.Grouping.GroupName != null)
                {
                    newProfile.Grouping.GroupName = RenameIfExists(newProfile.Grouping.GroupName, existingNames);
                }
            }
            else if (newProfile.Name != null)
            {
                newProfile.Name = RenameIfExists(newProfile.Name, existingNames);
            }
        }

        /// <summary>
        /// Appends or increments a numeric suffix until the name is free. With "Work" and "Work-1"
        /// taken, try 0 yields "Work-1", then try 1 strips the one-digit suffix and yields
        /// "Work-2". Try t removes as many trailing characters as t has digits, so "Work-9" at try
        /// 9 becomes "Work-10". Once the try count exceeds the number of existing names, the last
        /// candidate is returned even if taken, which bounds the recursion.
        /// </summary>
        private static string RenameIfExists(string name, HashSet<string> existingNames, int tryNumber = 0)
        {
            var doesNameExist = existingNames.Any(existingName => existingName == name);
            if (!doesNameExist || tryNumber > existingNames.Count)
            {
                return name;
            }

            name = tryNumber == 0 ? $"{name}-1" : $"{name[..^tryNumber.ToString().Length]}{tryNumber + 1}";
            return RenameIfExists(name, existingNames, tryNumber + 1);
        }

        /// <summary>
        /// Throws on the first rule the configuration breaks: a null list, a repeated Priority, a
        /// repeated ExtractedId, or, per profile in order, a missing Name, CaFingerprint,
        /// ControllerUrl, Spa, Spa key or name, or IdentityProviderName.
        /// </summary>
        private static void EnsureValid(List<ProfileConfiguration> configuredProfiles)
        {
            if (configuredProfiles == null)
            {
                throw new ArgumentNullException(nameof(configuredProfiles), "Profile configuration missing profiles. Please contact support.");
            }

            if (configuredProfiles.GroupBy(x => x.Priority).Any(x => x.Count() > 1))
            {
                throw new ArgumentException("Multiple profiles with same priority. Please contact support.");
            }

            // Collects the names of every profile in each duplicated id group; for example, ids
            // [a, b, a] give the names of both a entries.
            var configuredProfilesGroupedById = configuredProfiles.GroupBy(x => x.ExtractedId).Where(x => x.Count() > 1).SelectMany(x => x.ToImmutableList()).Select(x => x.Name).ToList();
            if (configuredProfilesGroupedById.Any())
            {
                throw new ArgumentException("Profile(s) (" + string.Join(", ", configuredProfilesGroupedById) + ") defined multiple times.");
            }

            foreach (var configuredProfile in configuredProfiles)
            {
                var missingProperties = new List<string>();
                if (string.IsNullOrEmpty(configuredProfile.Name))
                {
                    missingProperties.Add(nameof(configuredProfile.Name));
                }

                if (string.IsNullOrEmpty(configuredProfile.CaFingerprint))
                {
                    missingProperties.Add(nameof(configuredProfile.CaFingerprint));
                }

                // Spa details are checked only when ControllerUrl and Spa exist, so a missing URL
                // reports just ControllerUrl.
                if (configuredProfile.ControllerUrl == null)
                {
                    missingProperties.Add(nameof(configuredProfile.ControllerUrl));
                }
                else if (configuredProfile.ControllerUrl.Spa == null)
                {
                    missingProperties.Add(nameof(configuredProfile.ControllerUrl.Spa));
                }
                else
                {
                    if (string.IsNullOrEmpty(configuredProfile.ControllerUrl.Spa.Key))
                    {
                        missingProperties.Add("Spa key");
                    }

                    if (string.IsNullOrEmpty(configuredProfile.ControllerUrl.Spa.Name))
                    {
                        missingProperties.Add("Spa name");
                    }
                }

                if (string.IsNullOrEmpty(configuredProfile.IdentityProviderName))
                {
                    missingProperties.Add(nameof(configuredProfile.IdentityProviderName));
                }

                if (missingProperties.Any())
                {
                    // The joined property list is passed as the exception's parameter name, and
                    // only the first incomplete profile is reported.
                    throw new ArgumentNullException(
                        string.Join(", ", missingProperties),
                        $"Profile {configuredProfile.Name} ({configuredProfile.ExtractedId}) configuration missing properties."
                    );
                }
            }
        }

        /// <summary>
        /// Drops null entries and those lacking an identity provider name or controller URL,
        /// returning a new list and leaving the caller's list unchanged.
        /// </summary>
        private static List<Profile> GetValidCurrentProfiles(List<Profile> currentProfiles)
        {
            return currentProfiles.Where(currentProfile => currentProfile?.IdentityProvider?.Name != null && currentProfile.ControllerUrl != null).ToList();
        }

        /// <summary>
        /// A profile with no ConfiguringCollective is never reloaded. Otherwise it is left as is
        /// only when it carries this collective's stamp and its CA fingerprint, priority, name, Spa
        /// and grouping all agree with configuration.
        /// </summary>
        private static bool SessionNeedsReload(this Profile currentProfile, ProfileConfiguration configuredProfile, string configuringCollectiveCaFingerprint)
        {
            if (currentProfile.ConfiguringCollective == null)
            {
                return false;
            }

            var controllerMatches = string.Equals(currentProfile.ConfiguringCollective, configuringCollectiveCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
            var caMatches = string.Equals(currentProfile.CaFingerprint, configuredProfile.CaFingerprint, StringComparison.InvariantCultureIgnoreCase);
            var priorityMatches = currentProfile.Priority == configuredProfile.Priority;
            // Also accepts the configured name followed by a hyphen and digits, as RenameIfExists
            // produces, so a suffix-renamed profile is not rebuilt. The pattern is unanchored and
            // matches anywhere in the current name.
            var nameMatches = currentProfile.Name != null && configuredProfile.Name != null && (currentProfile.Name == configuredProfile.Name || Regex.IsMatch(currentProfile.Name, $"{Regex.Escape(configuredProfile.Name)}-[0-9]+"));
            // Null when the current profile has no Spa, which counts as a match below.
            bool? spaMatches = currentProfile.ControllerUrl?.Spa?.Equals(configuredProfile.ControllerUrl?.Spa);
            // Grouping counts as a match when both sides have none or both have an equal one; if
            // only one is null the profile is reloaded.
            var groupMatches = (currentProfile.Grouping == null && configuredProfile.Grouping == null) || (currentProfile.Grouping != null && configuredProfile.Grouping != null && currentProfile.Grouping == configuredProfile.Grouping);

            if (controllerMatches && caMatches && priorityMatches && nameMatches && (spaMatches == null || spaMatches == true) && groupMatches)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ownership holds when the profile is stamped with the fingerprint or its own CA
        /// fingerprint equals it, both compared case-insensitively.
        /// </summary>
        private static bool OwnedByCurrentCollective(this Profile currentProfile, string configuringCollectiveCaFingerprint)
        {
            return string.Equals(currentProfile.ConfiguringCollective, configuringCollectiveCaFingerprint, StringComparison.InvariantCultureIgnoreCase)
                   || string.Equals(currentProfile.CaFingerprint, configuringCollectiveCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Turns the listed exception types into a warning plus default (null for reference types)
        /// and logs the raw JSON only at debug level; other exceptions propagate.
        /// </summary>
        private static T? ParseJsonSafe<T>(string json, Func<string, T> jsonParser)
        {
            try
            {
                return jsonParser(json);
            }
            catch (Exception e) when (e is ArgumentNullException or ErrorMessageException or FormatException or NotSupportedException or UrlException)
            {
                Log.Warn($"Failed to deserialize object: {e.Message}. Disregarding.");
                Log.Debug("Profile JSON:\n" + json);
                return default;
            }
        }
    }
}
