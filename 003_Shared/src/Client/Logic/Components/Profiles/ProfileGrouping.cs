/*
 * Names a profile group by id, name and weight, with camelCase JSON keys and value equality over
 * all three fields. Equals, GetHashCode and the == and != operators agree, so two separately
 * deserialized groupings with the same values compare equal.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Profiles
{
    public class ProfileGrouping(Guid groupId, string groupName, uint weight)
    {
        [JsonPropertyName("groupId")]
        public Guid GroupId { get; set; } = groupId;

        [JsonPropertyName("groupName")]
        public string GroupName { get; set; } = groupName;

        [JsonPropertyName("weight")]
        public uint Weight { get; set; } = weight;

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact type check means a subclass instance never equals a base instance.
            if (obj.GetType() == GetType())
            {
                var other = obj as ProfileGrouping;

                if (other != null)
                {
                    return Equals(other);
                }
            }

            return false;
        }

        private bool Equals(ProfileGrouping other) => GroupId.Equals(other.GroupId) && GroupName == other.GroupName && Weight == other.Weight;

        public override int GetHashCode() => HashCode.Combine(GroupId, GroupName, Weight);

        public static bool operator ==(ProfileGrouping left, ProfileGrouping right)
        {
            // Calls the static object.Equals, which treats two nulls as equal and one null as
            // unequal before dispatching to the override.
            return Equals(left, right);
        }

        public static bool operator !=(ProfileGrouping left, ProfileGrouping right)
        {
            return !Equals(left, right);
        }
    }
}
