using System.Collections;
using Shared.Debug;

namespace Shared.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// Joins the items for a log line, e.g. "a, b, c"; a null sequence gives an empty string.
    /// </summary>
    public static string ToArrayString<T>(this IEnumerable<T>? items)
    {
        return items == null ? "" : string.Join(", ", items);
    }

    /// <summary>
    /// Like ToArrayString with each item in single quotes, e.g. "'a', 'b'".
    /// </summary>
    public static string ToQuotedArrayString(this IEnumerable<string>? items)
    {
        return items == null ? "" : string.Join(", ", items.Select(item => $"'{item}'"));
    }

    public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T>? items)
    {
        return items ?? [];
    }

    /// <summary>
    /// A hash that agrees with comparing the items in order; a null sequence hashes like an empty
    /// one.
    /// </summary>
    public static int ContentHashCode<T>(this IEnumerable<T>? items)
    {
        unchecked
        {
            var hash = 0;
            foreach (var item in items.OrEmptyIfNull())
                hash = (hash * 397) ^ (item is null ? 0 : item.GetHashCode());
            return hash;
        }
    }

    public static bool CaseInsensitiveContains(this IEnumerable<string>? items, string? value)
    {
        return items != null && items.Any(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Compares contents: dictionaries by keys and values, other sequences item by item in order.
    /// Nested collections are compared the same way.
    /// </summary>
    public static bool ContentEquals(this IEnumerable? first, IEnumerable? second)
    {
        if (ReferenceEquals(first, second))
        {
            return true;
        }

        if (first == null || second == null)
        {
            return false;
        }

        if (first is IDictionary firstDictionary && second is IDictionary secondDictionary)
        {
            if (firstDictionary.Count != secondDictionary.Count)
            {
                return false;
            }

            foreach (DictionaryEntry entry in firstDictionary)
            {
                if (!secondDictionary.Contains(entry.Key) || !ItemEquals(entry.Value, secondDictionary[entry.Key]))
                {
                    return false;
                }
            }

            return true;
        }

        var firstItems = first.Cast<object?>().ToList();
        var secondItems = second.Cast<object?>().ToList();
        return firstItems.Count == secondItems.Count && firstItems.Zip(secondItems).All(pair => ItemEquals(pair.First, pair.Second));
    }

    /// <summary>
    /// True when the trusted suffix is one of the device's DNS suffixes, ignoring case and a
    /// trailing dot. An empty trusted suffix never matches.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string? trustedDnsSuffix, bool log)
    {
        if (string.IsNullOrWhiteSpace(trustedDnsSuffix))
        {
            return false;
        }

        var trusted = trustedDnsSuffix.Trim().TrimEnd('.');
        var suffixes = dnsSuffixes.ToList();
        var match = suffixes.Any(suffix => string.Equals(suffix.Trim().TrimEnd('.'), trusted, StringComparison.OrdinalIgnoreCase));
        if (log)
        {
            Log.Info($"DNS suffixes found: [{suffixes.ToQuotedArrayString()}]; trusted suffix '{trusted}' {(match ? "matches" : "does not match")}.");
        }

        return match;
    }

    private static bool ItemEquals(object? first, object? second)
    {
        return first is IEnumerable firstItems and not string && second is IEnumerable secondItems and not string
            ? firstItems.ContentEquals(secondItems)
            : Equals(first, second);
    }
}
