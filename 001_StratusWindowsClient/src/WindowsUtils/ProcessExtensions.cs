/*
 * Starts a program from a service in the console session's user context. It gets that session's
 * user token, duplicates it as a primary token, builds that user's environment block and calls
 * CreateProcessAsUser on the interactive desktop. The tokens, the environment block and the thread
 * handle are released before it returns; only the process handle leaves in ProcessInformation.
 * WaitForProcess and TerminateProcess each close that handle, so a started process goes to one of
 * them once. GetProcess looks up the id only and leaves the handle open.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Stratus.WindowsClient.WindowsUtils;

/// <summary>
/// Starts processes from a service in the interactive user's session (CreateProcessAsUser with that
/// session's user token) and waits for or ends them through the returned handles.
/// </summary>
public static class ProcessExtensions
{
    /// <summary>
    /// Creation flags. CreateUnicodeEnvironment must go with the block from CreateEnvironmentBlock,
    /// because that block is Unicode.
    /// </summary>
    private const int CreateUnicodeEnvironment = 0x00000400;
    private const int CreateNoWindow = 0x08000000;
    private const int CreateNewConsole = 0x00000010;
    private const int StartfUseShowWindow = 0x00000001;
    private const short SwHide = 0;
    private const short SwShow = 5;
    private const uint InvalidSessionId = 0xFFFFFFFF;
    private const uint WaitObject0 = 0;
    private const int TokenDuplicateAll = 0x10000000; // MAXIMUM_ALLOWED
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;

    /// <summary>
    /// Win32 PROCESS_INFORMATION: handles and ids of the started process and its main thread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    /// <summary>
    /// Win32 STARTUPINFOW; cb must hold its marshalled size, which is set from Marshal.SizeOf when
    /// the struct is built.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public uint dwX;
        public uint dwY;
        public uint dwXSize;
        public uint dwYSize;
        public uint dwXCountChars;
        public uint dwYCountChars;
        public uint dwFillAttribute;
        public uint dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, int creationFlags,
        IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, int desiredAccess, IntPtr tokenAttributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, int milliseconds);

    [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", SetLastError = true)]
    private static extern bool Terminate(IntPtr process, uint exitCode);

    /// <summary>
    /// Starts <paramref name="appPath"/> as the user of the active console session. The arguments
    /// follow the quoted path as given, so they start with a space. Returns null when no user is
    /// signed in; throws Win32Exception when the process cannot be created.
    /// </summary>
    public static ProcessInformation? StartProcessAsCurrentUser(string appPath, string cmdLine, string workDir, bool visible)
    {
        uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
        // WTSQueryUserToken also fails when the session has no signed-in user, for example at the
        // logon screen; that case and the no-console case both return null instead of throwing.
        if (sessionId == InvalidSessionId || !WTSQueryUserToken(sessionId, out IntPtr userToken))
        {
            Log.Warn($"No user token for active session '{sessionId}'");
            return null;
        }

        IntPtr primaryToken = IntPtr.Zero;
        IntPtr environment = IntPtr.Zero;
        try
        {
            // CreateProcessAsUser takes a primary token, so the queried token is duplicated as
            // one.
            if (!DuplicateTokenEx(userToken, TokenDuplicateAll, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");
            }

            // inherit is false, so the block holds that user's variables and not the service's
            // own.
            if (!CreateEnvironmentBlock(out environment, primaryToken, false))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock failed");
            }

            // lpDesktop names the interactive window station and desktop so that windows open on
            // the user's screen; the StartfUseShowWindow flag makes wShowWindow take effect.
            StartupInfo startupInfo = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                lpDesktop = "winsta0\\default",
                dwFlags = StartfUseShowWindow,
                wShowWindow = visible ? SwShow : SwHide
            };
            // Visible gives a new console shown with SW_SHOW; hidden gives no console window and
            // SW_HIDE. For example, visible=false gives 0x400 | 0x08000000 = 0x08000400.
            int flags = CreateUnicodeEnvironment | (visible ? CreateNewConsole : CreateNoWindow);

            // The command line repeats the quoted path as argument zero. For appPath C:\App\x.exe
            // and cmdLine " -q" the child sees "C:\App\x.exe" -q. No handles are inherited.
            if (!CreateProcessAsUser(primaryToken, appPath, $"\"{appPath}\"{cmdLine}", IntPtr.Zero, IntPtr.Zero, false,
                    flags, environment, workDir, ref startupInfo, out ProcessInformation processInformation))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"CreateProcessAsUser failed for '{appPath}'");
            }

            // Callers get no use from the thread handle, so it is closed and zeroed; only hProcess
            // stays open after this method.
            CloseHandle(processInformation.hThread);
            processInformation.hThread = IntPtr.Zero;
            return processInformation;
        }
        finally
        {
            // Runs on success and on every exception after the user token was obtained, so neither
            // token nor the environment block outlives the call.
            CloseHandle(userToken);
            if (primaryToken != IntPtr.Zero)
            {
                CloseHandle(primaryToken);
            }

            if (environment != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }
        }
    }

    /// <summary>
    /// Waits up to <paramref name="milliseconds"/> for the process to end, then closes its handle;
    /// true if it ended.
    /// </summary>
    public static bool WaitForProcess(ProcessInformation? process, int milliseconds)
    {
        if (!process.HasValue)
        {
            return false;
        }

        // Any result other than WAIT_OBJECT_0, whether a timeout or a failure, counts as not
        // ended. The handle is closed either way, so this ProcessInformation must not be passed
        // here or to TerminateProcess again.
        var ended = WaitForSingleObject(process.Value.hProcess, milliseconds) == WaitObject0;
        CloseHandle(process.Value.hProcess);
        return ended;
    }

    /// <summary>
    /// Ends the process and closes its handle.
    /// </summary>
    public static void TerminateProcess(ProcessInformation? process)
    {
        if (!process.HasValue)
        {
            return;
        }

        // A failure is only logged. new Win32Exception() picks up the last error that Terminate
        // set, since that import sets the last error. Exit code 1 is what the ended process
        // reports.
        if (!Terminate(process.Value.hProcess, 1))
        {
            Log.Debug($"TerminateProcess failed for '{process.Value.dwProcessId}': {new Win32Exception().Message}");
        }

        CloseHandle(process.Value.hProcess);
    }

    /// <summary>
    /// The running process for the handle's id, or null when there is none (anymore).
    /// </summary>
    public static Process GetProcess(ProcessInformation? process)
    {
        if (!process.HasValue)
        {
            return null;
        }

        try
        {
            // Looks up by id only and does not touch the handles; GetProcessById throws
            // ArgumentException when no process has that id, and that is turned into null.
            return Process.GetProcessById((int)process.Value.dwProcessId);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
