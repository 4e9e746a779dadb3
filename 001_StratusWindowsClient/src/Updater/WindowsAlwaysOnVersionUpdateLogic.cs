using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using Stratus.WindowsClient.Updater.Service;
using System.Diagnostics;

namespace Stratus.WindowsClient.Updater;

/// <summary>
/// Service mode that also accepts install requests from the desktop app over the named pipe. An
/// automatic update holds _installReady and a pipe request holds the installer's in-progress flag;
/// each refuses the other, so only one install runs at a time.
/// </summary>
public class WindowsAlwaysOnVersionUpdateLogic : WindowsServiceVersionUpdateLogic, IInstaller
{
    private Installer? _installer;
    /// <summary>
    /// The leading space matters because this is appended directly to InstallerArgs.
    /// </summary>
    private const string InstallerAutoStartArg = " /A";
    private readonly UpdaterPipeServer _updaterPipeServer;

    protected override string InstallerArgs => "/S /O /X"; // Let Shell know we are running as a service(/S), no additional UI wanted (/O) and clean installation (/X)
    private bool _installReady = true;

    public WindowsAlwaysOnVersionUpdateLogic()
    {
        // The pipe starts in the constructor, so requests can arrive before any automatic update
        // has been triggered.
        _updaterPipeServer = new UpdaterPipeServer(this, "evsatix.updater.service", "UpdaterPipeServer");
        _updaterPipeServer.Start();
    }

    /// <summary>
    /// Refused while an automatic update runs; one Installer serves every pipe request, so its
    /// in-progress flag refuses another request until the running install ends.
    /// </summary>
    public bool RunFromPath(string filePath)
    {
        if (!_installReady)
        {
            return false;
        }

        _installer ??= new Installer(InstallerArgs + InstallerAutoStartArg);
        return _installer.RunFromPath(filePath);
    }

    protected override bool CanTriggerUpdate()
    {
        if (!_installReady || _installer?.InstallationInProgress == true)
        {
            return false;
        }

        // Skips automatic updates while the user client process is running. The check matches the
        // process name exactly, ignoring case.
        if (Process.GetProcesses().Any(p => p.ProcessName.Equals("Evsatix SDP", StringComparison.OrdinalIgnoreCase)))
        {
            Log.Info("User Client is running. Skipping auto-update until the next token renewal or manual trigger.");
            return false;
        }

        // Claims the install slot before the download starts; OnUpdateError or
        // OnUpdateSuccessfullyFinished releases it.
        _installReady = false;
        return true;
    }

    protected override void OnUpdateError() => _installReady = true;

    protected override void OnUpdateSuccessfullyFinished() => _installReady = true;

    /// <summary>
    /// Cleanup happens only at finalization, so the pipe server stays open for the whole life of
    /// the object.
    /// </summary>
    ~WindowsAlwaysOnVersionUpdateLogic()
    {
        _updaterPipeServer.Dispose();
        _installer?.Dispose();
    }
}
