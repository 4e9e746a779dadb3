using System;
using System.Runtime.InteropServices;
using System.Threading;
using Shared.Debug;

namespace Stratus.WindowsClient.Utility;

/// <summary>
/// Waits after logon until Explorer's taskbar exists, so programs started then find the tray.
/// </summary>
public static class WaitForShell
{
    private const int TimeoutMilliseconds = 60 * 1000;
    private const int PollMilliseconds = 500;

    [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string windowName);

    /// <summary>
    /// Polls for the taskbar window (Shell_TrayWnd) for up to a minute; false if it never appeared.
    /// </summary>
    public static bool WaitForTrayLoaded()
    {
        int waited = 0;
        while (FindWindow("Shell_TrayWnd", null) == IntPtr.Zero)
        {
            if (waited >= TimeoutMilliseconds)
            {
                Log.Warn("Timed out waiting for the Windows tray.");
                return false;
            }

            Thread.Sleep(PollMilliseconds);
            waited += PollMilliseconds;
        }

        return true;
    }
}
