/*
 * Reads, writes and deletes values under one subkey of a chosen registry hive and view. Each
 * instance is bound to a hive, view and subkey path. The public static helpers build a throwaway
 * instance from a RegistryQuery, using its Root for the hive, Key for the subkey and Value for the
 * value name. Most operations report failure by returning false or null instead of throwing.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using Shared.Debug;

namespace Stratus.WindowsClient.WindowsUtils.Registry;

public class RegistryManager
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly RegistryHive _registryHive;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly RegistryView _registryView;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string _subKey;

    public RegistryManager(RegistryHive registryHive, RegistryView registryView, string subKey)
    {
        _registryHive = registryHive;
        _registryView = registryView;
        _subKey = subKey;
    }

    /// <summary>
    /// With an empty name this only tests that the subkey exists; otherwise the value must exist
    /// and have a non-empty string form.
    /// </summary>
    bool KeyExists(string keyName)
    {
        var localKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
        var openSubKey = localKey.OpenSubKey(_subKey);
        if (openSubKey == null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(keyName))
        {
            return true;
        }

        return !string.IsNullOrEmpty(openSubKey.GetValue(keyName)?.ToString());
    }

    int ReadInt(string keyName)
    {
        // A missing value reads as null, which Convert.ToInt32 turns into 0; non-numeric text
        // throws FormatException.
        return Convert.ToInt32(ReadString(keyName));
    }

    public string ReadString(string keyName)
    {
        var localKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
        var openSubKey = localKey.OpenSubKey(_subKey);
        try
        {
            var value = openSubKey?.GetValue(keyName);
            // Binary values come back as uppercase hex, so bytes 0x0A, 0xFF read as "0AFF".
            if (value is byte[] v)
            {
                return Convert.ToHexString(v);
            }

            // A missing subkey or value yields null.
            return value?.ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    bool Write(string keyName, object value)
    {
        try
        {
            var localKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
            var subkey = localKey.OpenSubKey(_subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (subkey != null)
            {
                // SetValue picks the registry type from the object: an int is stored as a DWORD
                // and a string as a string value.
                subkey.SetValue(keyName, value);
                subkey.Close();
            }
            else
            {
                // A missing subkey is created, so a write also builds the path.
                subkey = localKey.CreateSubKey(_subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                subkey.SetValue(keyName, value);
                subkey.Close();
            }

            localKey.Close();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    bool DeleteKey(string keyName)
    {
        try
        {
            var localKey   = RegistryKey.OpenBaseKey(_registryHive, _registryView);
            // CreateSubKey opens the subkey, creating it if absent. DeleteValue then throws when
            // the value does not exist, which is reported as false.
            var subKey = localKey.CreateSubKey(_subKey);
            subKey.DeleteValue(keyName);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    bool DeleteSubKeyTree()
    {
        try
        {
            var localKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
            var subkey = localKey.OpenSubKey(_subKey);
            // A missing subkey counts as already removed and returns true.
            if (subkey != null)
            {
                localKey.DeleteSubKeyTree(_subKey);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool RegKeyExists(RegistryQuery query,
        RegistryView view = RegistryView.Default)
    {
        // Every call opens the hive afresh; nothing is cached between calls.
        var registry = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
        return registry.KeyExists(query.Value);
    }

    public static string ReadRegValue(RegistryQuery query,
        RegistryView view = RegistryView.Default)
    {
        var registry = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
        return registry.ReadString(query.Value);
    }

    public static int ReadRegValueInt(RegistryQuery query,
        RegistryView view = RegistryView.Default)
    {
        var registry = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
        return registry.ReadInt(query.Value);
    }

    public static bool WriteRegValue<T>(RegistryQuery query, T value,
        RegistryView view = RegistryView.Default)
    {
        // Null values are refused before any registry access.
        if (value is null)
        {
            Log.Warn("Unable to write null registry value.");
            return false;
        }

        var registry = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
        return registry.Write(query.Value, value);
    }

    public static bool RemoveRegValue(RegistryQuery query,
        RegistryView view = RegistryView.Default)
    {
        var registry = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
        return registry.DeleteKey(query.Value);
    }

    public static bool RemoveRegSubkey(RegistryQuery query,
        RegistryView view = RegistryView.Default)
    {
        var registry = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
        return registry.DeleteSubKeyTree();
    }

    static RegistryHive ParseRegistryHive(string root)
    {
        // Matching is exact and case-sensitive: "HKCU" gives CurrentUser, but "hkcu" or an empty
        // root falls through to LocalMachine.
        return root switch
        {
            "HKEY_CLASSES_ROOT" or "HKCR" => RegistryHive.ClassesRoot,
            "HKEY_CURRENT_USER" or "HKCU" => RegistryHive.CurrentUser,
            "HKEY_LOCAL_MACHINE" or "HKLM" => RegistryHive.LocalMachine,
            "HKEY_USERS" or "HKU" => RegistryHive.Users,
            "HKEY_CURRENT_CONFIG" or "HKCC" => RegistryHive.CurrentConfig,
            _ => RegistryHive.LocalMachine
        };
    }
}
