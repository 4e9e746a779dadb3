/*
 * Base for handlers that build the process start info for script files with one extension.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations;

public abstract class ScriptExtensionHandler
{
    public readonly string Extension;

    protected ScriptExtensionHandler(string extension)
    {
        Extension = extension;
    }

    public abstract ProcessStartInfo? CreateProcessInfo(string filePath, string args);
}
