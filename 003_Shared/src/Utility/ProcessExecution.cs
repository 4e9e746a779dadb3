using System.Diagnostics;
using System.Text;
using Shared.Debug;

namespace Shared.Utility;

public static class ProcessExecution
{
    /// <summary>
    /// Opens the URL with the system's default handler. Returns false (logged) when nothing
    /// could be started.
    /// </summary>
    public static bool OpenUrl(string url)
    {
        return Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Opens the URL with the given program, the extra arguments going before the URL.
    /// </summary>
    public static bool OpenUrl(string program, string url, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(program) { UseShellExecute = false };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.ArgumentList.Add(url);
        return Start(startInfo);
    }

    /// <summary>
    /// Runs the program (or the given start info, e.g. a script interpreter) and returns what it
    /// wrote to standard output, trimmed when asked. Returns null when it does not finish within
    /// timeoutMs (it is then killed) or exits with a non-zero code.
    /// </summary>
    public static string? RunProcessAndGetOutput(string path, string arguments, ProcessStartInfo? startInfo, int timeoutMs, bool trimOutput)
    {
        startInfo ??= new ProcessStartInfo(path, arguments);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        using var process = new Process { StartInfo = startInfo };
        var output = new StringBuilder();
        var error = new StringBuilder();
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) error.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        if (!process.WaitForExit(timeoutMs))
        {
            Log.Warn($"Process '{path}' did not finish within {timeoutMs} ms. Killing it.");
            process.Kill(true);
            return null;
        }

        // Waits for the redirected streams to be read to their end.
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            Log.Warn($"Process '{path}' exited with code {process.ExitCode}: {error.ToString().Trim()}");
            return null;
        }

        return trimOutput ? output.ToString().Trim() : output.ToString();
    }

    private static bool Start(ProcessStartInfo startInfo)
    {
        try
        {
            using var process = Process.Start(startInfo);
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Log.Warn($"Could not start '{startInfo.FileName}': {e.Message}");
            return false;
        }
    }
}
