/*
 * Provides full paths to system tools under the Windows directory. A 32-bit process on 64-bit
 * Windows uses sysnative, which bypasses the redirect of system32 to the 32-bit folder, so cmd.exe
 * resolves to <Windows>\sysnative\cmd.exe.
 */
namespace Stratus.WindowsClient.Resources;

public static class WindowsPaths
{
    /// <summary>
    /// This must stay first, since the fields below call GetSysNativePath during initialization and
    /// would fail on a null path otherwise.
    /// </summary>
    private static readonly string WindowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    public static readonly string SshPath = Path.Combine(GetSysNativePath(), "openssh", "ssh.exe");
    public static readonly string PowerShellPath = Path.Combine(GetSysNativePath(), "WindowsPowerShell", "v1.0", "powershell.exe");
    public static readonly string ScPath = Path.Combine(GetSysNativePath(), "sc.exe");
    public static readonly string CscriptPath = Path.Combine(GetSysNativePath(), "cscript.exe");
    public static readonly string CmdPath = Path.Combine(GetSysNativePath(), "cmd.exe");

    private static string GetSysNativePath() => !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem ? Path.Combine(WindowsPath, "sysnative") : Path.Combine(WindowsPath, "system32");
}
