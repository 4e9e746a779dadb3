/*
 * Closes or kills other running processes found by name and waits for them to exit. Matching
 * ignores case and always leaves out the current process. Each helper queries the process list
 * afresh, so the set seen by a check and by the loop after it can differ.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Shared.Debug;

namespace Stratus.WindowsClient.WindowsUtils;

public static class ProcessUtils
{
    static IEnumerable<Process> FindProcesses(string name)
    {
        var selfId = Environment.ProcessId;
        return Process.GetProcesses().Where(p =>
            p.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase)
            && p.Id != selfId);
    }

    public static void CloseProcess(string name, bool kill = false)
    {
        if (!FindProcesses(name).Any())
        {
            Log.Debug($"'{name}' already closed");
            return;
        }

        foreach (var p in FindProcesses(name))
        {
            try
            {
                if (kill)
                {
                    p.Kill();
                }
                else
                {
                    // Sends a close message to the main window; a process without a main window is
                    // not affected.
                    p.CloseMainWindow();
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Could not close '{name}' - reason '{e.Message}'");
            }
        }
    }

    public static bool WaitForProcToExit(string name, int timeout = 3000)
    {
        if (!FindProcesses(name).Any())
        {
            Log.Debug($"'{name}' already closed");
            return true;
        }

        var exited = true;
        foreach (var process in FindProcesses(name))
        {
            try
            {
                if (process.HasExited)
                {
                    Log.Debug($"Process '{name}' has exited.");
                    continue;
                }

                // Processes are waited on one after another, each with the full timeout: two that
                // never exit take about 6000 ms with the default.
                if (!process.WaitForExit(timeout))
                {
                    exited = false;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to wait for process '{name}' to exit - reason '{e.Message}'");
                exited = false;
            }
        }

        return exited;
    }

    public static void CloseEvsatix()
    {
        // The first named process is killed outright. The second gets the default 3000 ms to exit
        // and is killed only if it is still running.
        CloseProcess("Evsatix SDP Service", true);
        if (WaitForProcToExit("Evsatix SDP"))
        {
            return;
        }

        Log.Debug("Evsatix SDP still running, kill process");
        CloseProcess("Evsatix SDP", true);
    }
}
