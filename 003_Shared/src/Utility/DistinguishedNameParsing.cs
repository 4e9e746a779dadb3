/*
 * Extracts the CN values from a distinguished name. The text is split at separators that are
 * outside quotes and not escaped, each part named CN is kept, and its value loses surrounding
 * quotes and backslash escapes.
 */
using System.Text;

namespace Shared.Utility;

public static class DistinguishedNameParsing
{
    /// <summary>
    /// The CN values of a distinguished name in the order written, e.g. "CN=device,CN=user@corp,O=x"
    /// gives ["device", "user@corp"]. Backslash escapes and quoted values are honoured; null gives
    /// an empty list.
    /// </summary>
    public static List<string> GetCns(string? distinguishedName)
    {
        var cns = new List<string>();
        if (string.IsNullOrEmpty(distinguishedName))
        {
            return cns;
        }

        foreach (var part in SplitUnescaped(distinguishedName))
        {
            var separator = part.IndexOf('=');
            if (separator > 0 && part[..separator].Trim().Equals("CN", StringComparison.OrdinalIgnoreCase))
            {
                cns.Add(Unescape(part[(separator + 1)..].Trim()));
            }
        }

        return cns;
    }

    private static IEnumerable<string> SplitUnescaped(string distinguishedName)
    {
        var start = 0;
        var quoted = false;
        for (var i = 0; i < distinguishedName.Length; i++)
        {
            var c = distinguishedName[i];
            if (c == '\\')
            {
                // Skips the escaped character, so a comma written as \, stays inside the value
                // instead of splitting it.
                i++;
            }
            else if (c == '"')
            {
                quoted = !quoted;
            }
            else if (!quoted && (c == ',' || c == ';' || c == '+'))
            {
                // A plus also splits, so each attribute of a multi-valued entry is checked on its
                // own.
                yield return distinguishedName[start..i];
                start = i + 1;
            }
        }

        // The text after the last separator is always yielded, so a name without separators gives
        // one part.
        yield return distinguishedName[start..];
    }

    private static string Unescape(string value)
    {
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            value = value[1..^1];
        }

        var result = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // A lone backslash at the end is kept as it is.
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                i++;
            }

            result.Append(value[i]);
        }

        return result.ToString();
    }
}
