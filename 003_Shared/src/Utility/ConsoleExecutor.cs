using System.Diagnostics;
using System.Text;
using Shared.Debug;

namespace Shared.Utility;

/// <summary>
/// Runs a console program without a window and collects what it writes, for diagnostics.
/// </summary>
public static class ConsoleExecutor
{
    /// <summary>
    /// Standard output followed by standard error, and whether the program had to be killed.
    /// </summary>
    public sealed record Result(string FullOutput, bool TimedOut);

    /// <summary>
    /// Runs <paramref name="path"/> with <paramref name="arguments"/>. A program still running after
    /// <paramref name="timeoutMs"/> is killed with its children, and the output so far is returned.
    /// </summary>
    public static async Task<Result> ExecuteAsync(string path, string arguments, int timeoutMs)
    {
        using Process process = new Process
        {
            StartInfo = new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }
        };
        StringBuilder output = new StringBuilder();
        StringBuilder error = new StringBuilder();
        process.OutputDataReceived += (_, e) => { if (e.Data != null) { lock (output) { output.AppendLine(e.Data); } } };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) { lock (error) { error.AppendLine(e.Data); } } };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        bool timedOut = false;
        using (CancellationTokenSource timeout = new CancellationTokenSource(timeoutMs))
        {
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                timedOut = true;
                Log.Warn($"'{path}' did not finish within {timeoutMs} ms and is stopped.");
                process.Kill(true);
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
        }

        lock (output)
        {
            lock (error)
            {
                return new Result(output.ToString() + error, timedOut);
            }
        }
    }
}
