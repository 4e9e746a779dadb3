/*
 * Returns string lists with one item removed or added, comparing case-insensitively and treating a
 * null list as empty. Removal always builds a new list, while adding returns the original instance
 * when the item is already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Extensions
{
    public static class ReadOnlyListExtensions
    {
        public static IReadOnlyList<string> RemoveIfPresent(this IReadOnlyList<string>? items, string item)
        {
            return items?.Where(x => !string.Equals(item, x, StringComparison.InvariantCultureIgnoreCase)).ToList() ?? [];
        }

        public static IReadOnlyList<string> AddIfNotPresent(this IReadOnlyList<string>? items, string item)
        {
            return items == null || !items.CaseInsensitiveContains(item) ? items?.Append(item).ToList() ?? [item] : items;
        }
    }
}
