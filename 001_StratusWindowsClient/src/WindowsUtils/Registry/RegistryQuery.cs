/*
 * Splits a registry path into root, subkey and value name using the platform directory separator,
 * a backslash on Windows. For "HKLM\Software\App\Level" the root is "HKLM", the key is
 * "Software\App" and the value is "Level".
 */
using System;
using System.IO;
using System.Linq;

namespace Stratus.WindowsClient.WindowsUtils.Registry;

public class RegistryQuery
{
    public readonly string Root;
    public readonly string Key;
    public readonly string Value;

    public RegistryQuery(string root, string key, string value)
    {
        Root = root;
        Key = key;
        Value = value;
    }

    public RegistryQuery(string path) : this(FindRoot(path), path)
    {
    }

    /// <summary>
    /// The path must still start with a root segment, because FindKey drops everything before the
    /// first separator: root "HKCU" with path "Software\App\Level" gives the key "App".
    /// </summary>
    public RegistryQuery(string root, string path) : this(root, FindKey(path), FindValue(path))
    {
    }

    static string FindRoot(string query)
    {
        // An empty path throws here, since First needs at least one character.
        var firstChar = query.First();
        if (firstChar == Path.DirectorySeparatorChar)
        {
            return "";
        }

        var firstOccurrence = query.IndexOf(Path.DirectorySeparatorChar);
        if (firstOccurrence == -1)
        {
            return "";
        }

        return query.Substring(0, firstOccurrence);
    }

    static string FindKey(string query)
    {
        if (string.IsNullOrEmpty(query) || query.LastIndexOf("\\") == -1)
        {
            return "";
        }

        var tempKey = query.Substring(0, query.LastIndexOf("\\"));
        var firstOccurrence = tempKey.IndexOf(Path.DirectorySeparatorChar);
        if (firstOccurrence == -1)
        {
            return "";
        }

        tempKey = tempKey.Substring(firstOccurrence);
        while (tempKey.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
        {
            tempKey = tempKey.Remove(0, 1);
        }

        return tempKey;
    }

    static string FindValue(string query)
    {
        return Path.GetFileName(query);
    }
}
