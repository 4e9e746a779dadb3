/*
 * Handles one-shot utility commands from the command line: wait for the Windows tray, open a URI
 * through the shell, or launch RDP, SSH or SMB sessions from URIs. StartAsync checks the options
 * in a fixed order and acts on the first one set, returning 0 on success and -1 otherwise. RDP,
 * SSH and SMB go through RunUtility, which shows the console window and waits for a key when the
 * launcher fails, so the error stays readable.
 */
namespace Stratus.WindowsClient.Application;

using System;
using Debug = Shared.Debug;
using System.Runtime.InteropServices;
using Interfaces;
using Options;
using Resources;
using Shared.Debug.Interfaces;
using Shared.Debug;
using System.IO;
using System.Threading.Tasks;
using Stratus.WindowsClient.Utility;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

public class UtilityApplication : BaseEmptyApplication
{
    public UtilityOptions Options { get; }

    /// <summary>
    /// These are the Win32 ShowWindow command values for hiding and showing a window.
    /// </summary>
    public const int SW_HIDE = 0;
    private const int SW_SHOW = 5;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    public UtilityApplication(UtilityOptions options) => Options = options;

    public override void SetupLog(LogLevel parsedLogLevel)
    {
        // Unlike the console target, the file target is always created.
        FileLog fileLog = new FileLog(ProgramPaths.GetLogsPath(), "utility");
        ConsoleLog consoleLog = null;
        if (Options.LogToConsole)
        {
            consoleLog = new ConsoleLog(true);
        }

        Log.Logger = new CompositeLogger(new ILogTarget[] {
            fileLog,
            consoleLog
        });
    }

    public override Task<int> StartAsync(WindowsLogicConfiguration windowsConfig)
    {
        // The console handle is fetched up front so the RDP path can hide the window and
        // RunUtility can show it again on failure.
        IntPtr handle = GetConsoleWindow();
        if (Options.WaitForWindows)
        {
            Debug.Log.Info("Waiting for Windows tray to load.");
            // WaitForTrayLoaded's boolean becomes the exit code: true gives 0 and false gives -1.
            int res = WaitForShell.WaitForTrayLoaded() ? 0 : -1;
            Debug.Log.Info($"Windows tray found res '{res}'.");
            return Task.FromResult(res);
        }

        // Should only trigger when double clicking a uri from Empower
        if (!string.IsNullOrEmpty(Options.OpenProcess))
        {
            if (!Uri.TryCreate(Options.OpenProcess, UriKind.Absolute, out Uri openUri) || openUri.IsFile)
            {
                Debug.Log.Error("The value to open is not a valid uri.");
                return Task.FromResult(-1);
            }

            Process.Start(new ProcessStartInfo()
            {
                FileName = Options.OpenProcess,
                UseShellExecute = true,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            });
            return Task.FromResult(0);
        }

        if (!string.IsNullOrEmpty(Options.Rdp))
        {
            // Only the RDP path hides the console before launching, while SSH receives the handle
            // instead.
            ShowWindow(handle, SW_HIDE);
            return Task.FromResult(RunUtility(() => StartRdp(Options.Rdp), handle));
        }

        if (!string.IsNullOrEmpty(Options.Ssh))
        {
            return Task.FromResult(RunUtility(() => StartSsh(Options.Ssh, handle), handle));
        }

        if (!string.IsNullOrEmpty(Options.Smb))
        {
            return Task.FromResult(RunUtility(() => StartSmb(Options.Smb), handle));
        }

        Debug.Log.Info("No valid utility option found.");
        return Task.FromResult(-1);
    }

    private static int RunUtility(Func<int> runUtility, IntPtr cmdHandle)
    {
        int status = runUtility();
        if (status != 0)
        {
            ShowWindow(cmdHandle, SW_SHOW);
            Console.WriteLine("Press any key to exit...");
            // ReadKey is skipped when input is redirected, since there is no key press to wait for
            // then.
            if (!Console.IsInputRedirected)
            {
                Console.ReadKey();
            }
        }

        return status;
    }

    private static int StartSsh(string uri, IntPtr cmdHandle)
    {
        try
        {
            SshUri.Run(uri, cmdHandle);
        }
        catch (Exception e)
        {
            Console.WriteLine("Failed to run SSH: " + e.Message);
            return -1;
        }

        return 0;
    }

    private static int StartSmb(string uri)
    {
        try
        {
            SmbUri.Run(uri);
        }
        catch (Exception e)
        {
            Console.WriteLine("Failed to create the process: " + e.Message);
            return -1;
        }

        return 0;
    }

    private static int StartRdp(string uri)
    {
        // mstsc.exe is expected in the system folder, and if it is absent the method returns -1
        // before parsing the URI.
        string mstscPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mstsc.exe");
        if (!File.Exists(mstscPath))
        {
            Console.WriteLine("mstsc.exe is not installed");
            return -1;
        }

        var parameters = RdpUriParser.Parser(uri);
        // An empty parameter list from the parser counts as failure.
        if (parameters.Count == 0)
        {
            Console.WriteLine("No valid parameters");
            return -1;
        }

        ProcessStartInfo startInfo = new ProcessStartInfo()
        {
            FileName = mstscPath,
            UseShellExecute = false,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };

        // create the argument list manually, because it will put quotes where none are needed
        foreach (string param in parameters)
        {
            startInfo.ArgumentList.Add(param);
        }

        // Returns 0 once mstsc is started, without waiting for it to exit.
        Process.Start(startInfo);
        return 0;
    }
}
