using System;
using System.Diagnostics;
using Shared.Debug;

namespace Stratus.WindowsClient.Updater;

/// <summary>
/// Runs an installer to its end and judges its exit code.
/// </summary>
public static class InstallerUtils
{
    private const int ErrorSuccess = 0;
    private const int ErrorSuccessRebootInitiated = 1641;
    private const int ErrorSuccessRebootRequired = 3010;

    /// <summary>
    /// Starts the installer without a window and waits for it. False (exit code -1) when it could
    /// not be started.
    /// </summary>
    public static bool RunInstaller(string path, string arguments, out int exitCode)
    {
        exitCode = -1;
        try
        {
            using Process process = Process.Start(new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process == null)
            {
                Log.Error($"Installer '{path}' did not start");
                return false;
            }

            process.WaitForExit();
            exitCode = process.ExitCode;
            Log.Info($"Installer '{path}' exited with code {exitCode}");
            return true;
        }
        catch (Exception e)
        {
            Log.Error($"Could not run installer '{path}': {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Success, including the Windows Installer codes for success with a reboot pending or started.
    /// </summary>
    public static bool VerifyExitCode(int exitCode)
    {
        return exitCode is ErrorSuccess or ErrorSuccessRebootRequired or ErrorSuccessRebootInitiated;
    }
}
