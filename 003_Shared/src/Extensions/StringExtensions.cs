/*
 * String helpers that wrap a possibly null string in a list and hash a string to a value that
 * stays the same across runs.
 */
using System.Collections.Generic;

namespace Shared.Extensions;

public static class StringExtensions
{
    public static List<string> ToArray(this string? source)
    {
        return source == null ? [] : [source];
    }

    /// <summary>
    /// Two multiply-by-33-and-xor accumulators take the even- and odd-positioned characters,
    /// stopping at the end or at a NUL, and overflow wraps. For "abc", a and c feed hash1 and b
    /// feeds hash2.
    /// </summary>
    public static int GetStableHashCode(this string str) {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = 5381;

            for (int i = 0; i < str.Length && str[i] != 0; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == 0)
                    break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }

            return hash1 + (hash2 * 1566083941);
        }
    }
}
