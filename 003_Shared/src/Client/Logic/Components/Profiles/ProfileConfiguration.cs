/*
 * Turns a ProfileContract and a priority into a read-only profile description, building the
 * ControllerUrl from the contract's URL, SPA name and key. It computes the same kind of id as
 * Profile, so IsSameProfileAs can match it against saved profiles.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Profiles
{
    public class ProfileConfiguration(ProfileContract profile, int priority)
    {
        public string Name { get; } = profile.Name;
        public int Priority { get; } = priority;
        /// <summary>
        /// A null URL gives a null ControllerUrl, and a malformed one throws UriFormatException
        /// during construction.
        /// </summary>
        public ControllerUrl ControllerUrl { get; } = profile.ControllerUrl == null ? null : new ControllerUrl(new Uri(profile.ControllerUrl), new SpaConfig { Name = profile.SpaName, Key = profile.SpaKey });
        public string IdentityProviderName { get; } = profile.IdentityProviderName;
        public string CaFingerprint { get; } = profile.CaFingerprint;

        public ProfileGrouping Grouping { get; } = profile.Grouping;

        public string ExtractedId
        {
            get
            {
                // A null provider name contributes 0 here. A null ControllerUrl leaves hash null,
                // so ExtractedId is null and IsSameProfileAs matches no Profile, whose id is never
                // null.
                var hash = (ControllerUrl?.GetHashCode() * 397) ^ (IdentityProviderName?.GetStableHashCode() ?? 0);
                if (Grouping != null)
                {
                    hash = (hash * 397) ^ Grouping.GroupId.GetHashCode();
                }

                return hash?.ToString();
            }
        }

        public bool IsSameProfileAs(Profile other) => other != null && ExtractedId == other.ExtractedId;

        public string ToLogString() => $"'{Name}' ({ExtractedId}) priority: {Priority}";
    }
}
