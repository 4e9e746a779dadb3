using System;
using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.WindowsUtils;

/// <summary>
/// Remote Desktop Services (WTS) calls for session ids, session users and connect states.
/// </summary>
public static class NativeMethods
{
    /// <summary>
    /// WTS_INFO_CLASS values, in Win32 order, up to the last one Session reads.
    /// </summary>
    public enum WtsInfoClass
    {
        WtsInitialProgram,
        WtsApplicationName,
        WtsWorkingDirectory,
        WtsOemId,
        WtsSessionId,
        WtsUserName,
        WtsWinStationName,
        WtsDomainName,
        WtsConnectState
    }

    /// <summary>
    /// Strings come back in ANSI, as Session reads them; the buffer is freed with WTSFreeMemory.
    /// </summary>
    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationA", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, WtsInfoClass infoClass,
        out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>
    /// 0xFFFFFFFF when no session is attached to the console.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint WTSGetActiveConsoleSessionId();
}
