namespace Stratus.WindowsClient.Application.Utility;

using Microsoft.Win32;
using Shared.Debug;
using Shared.Extensions;
using Resources;
using WindowsUtils.Registry;

/// <summary>
/// The log level an administrator can set for every client on the machine.
/// </summary>
public static class LogUtil
{
    /// <summary>
    /// Reads the machine-wide log level set by an administrator. Returns false when the value is
    /// missing or names no level.
    /// </summary>
    public static bool ReadLogLevelRegistry(out LogLevel level)
    {
        level = LogLevel.Info;
        string value = RegistryManager.ReadRegValue(RegistryQueries.RegistryLogLevel, RegistryView.Registry64);
        LogLevel? parsed = value.ToLogLevel();
        if (parsed == null)
        {
            return false;
        }

        level = parsed.Value;
        return true;
    }
}
