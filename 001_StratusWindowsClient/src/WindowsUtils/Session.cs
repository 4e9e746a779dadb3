/*
 * Keeps a process-wide map from terminal session id to the WindowsUser signed into that session,
 * filled by querying Windows Terminal Services. Add looks up the session's user and domain and
 * caches the result; Get and Remove work only on that cache. The console session id and a
 * session's active state are read directly from the system.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.WindowsUtils;

public static class Session
{
    static readonly Dictionary<int, WindowsUser> User = new ();

    public static WindowsUser Add(int sessionId)
    {
        var user     = string.Empty;
        var domain   = string.Empty;

        // IntPtr.Zero addresses the local server. The domain is queried only when a user name came
        // back, and each returned buffer is released with WTSFreeMemory.
        if (NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, (uint)sessionId,
                NativeMethods.WtsInfoClass.WtsUserName,
                out var buf, out var bufBytes) && bufBytes > 1)
        {
            user = Marshal.PtrToStringAnsi(buf);
            NativeMethods.WTSFreeMemory(buf);
            if (NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, (uint)sessionId,
                    NativeMethods.WtsInfoClass.WtsDomainName,
                    out buf, out bufBytes) && bufBytes > 1)
            {
                domain = Marshal.PtrToStringAnsi(buf);
                NativeMethods.WTSFreeMemory(buf);
            }
        }

        // Without both a user and a domain, nothing is cached and null is returned.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(domain))
        {
            return null;
        }

        var userProp = new WindowsUser(user, domain);
        // Dictionary.Add throws ArgumentException if the session id is already cached.
        User.Add(sessionId, userProp);
        return userProp;
    }

    public static bool Remove(int sessionId)
    {
        return User.Remove(sessionId);
    }

    public static WindowsUser Get(int sessionId)
    {
        return User.ContainsKey(sessionId) ? User[sessionId] : null;
    }

    public static uint GetActiveConsoleSessionId()
    {
        return NativeMethods.WTSGetActiveConsoleSessionId();
    }

    public static bool IsSessionActive(uint sessionId)
    {
        var connectState   = 8; // Defaults to 8 (WTSDown)

        if (NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, sessionId,
                NativeMethods.WtsInfoClass.WtsConnectState, out var buff, out var bytesReturned) && bytesReturned > 1)
        {
            connectState = Marshal.ReadInt32(buff);
            NativeMethods.WTSFreeMemory(buff);
        }

        return connectState == 0; //WTSActive
    }
}
