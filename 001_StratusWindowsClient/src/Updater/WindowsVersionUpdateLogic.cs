/*
 * Desktop-side updater. Before a download it makes sure the temp folder exists and is not a link.
 * It stores the finished download's path in the settings and verifies the file with the shared
 * certificate check. To start the update, it hands the path to the update service through an
 * UpdaterClient instead of running the installer itself. Failures come back as false with a
 * display message.
 */
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Utility;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Updater;

public class WindowsVersionUpdateLogic : VersionUpdateLogic
{
    private SettingsManager _settingsManager;

    public WindowsVersionUpdateLogic(SettingsManager settingsManager, string installerDownloadTempPath)
        : base(settingsManager, installerDownloadTempPath)
    {
        _settingsManager = settingsManager;
    }

    /// <summary>
    /// Returning false stops the update. The link check comes after the folder is created, so a
    /// newly made folder is checked too.
    /// </summary>
    protected override bool OnTriggerUpdate(string url)
    {
        try
        {
            if (!Directory.Exists(InstallerDownloadTempPath))
            {
                Filesystem.CreateDirectory(InstallerDownloadTempPath);
            }
        }
        catch (Exception e)
        {
            Log.Warn($"Could not find or create path {InstallerDownloadTempPath} with reason {e.Message}");
            return false;
        }

        if (Filesystem.IsLink(InstallerDownloadTempPath, false))
        {
            Log.Warn($"Bad permissions on path {InstallerDownloadTempPath}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Persisting the path lets StartUpdatingAsync find the installer later through the settings.
    /// </summary>
    protected override void OnDownloadComplete(string filePath)
    {
        _settingsManager.UpdateExecutableName = filePath;
    }

    protected override Task<bool> VerifyInstallerAsync(string filePath)
    {
        return Task.FromResult(Verification.VerifyCert(filePath));
    }

    public override async Task<(bool,ErrorMessage?)> StartUpdatingAsync()
    {
        var filePath = _settingsManager.UpdateExecutableName;

        if (!File.Exists(filePath))
        {
            Log.Error($"Could not start update because installer executable could not be found in path '{filePath}'");
            return (false, new ErrorMessage(Shared.Client.Resources.DisplayMessages.ClientUpdateStartError));
        }

        // Disposed when the method returns, on every path after this line.
        using var updaterClientConnection = new UpdaterClient();

        try
        {
            updaterClientConnection.Start();
        }
        catch (Exception e)
        {
            Log.Warn($"Could not start connection to update service with reason: '{e.Message}'");
            return (false, new ErrorMessage(Shared.Client.Resources.DisplayMessages.ClientUpdateServiceError));
        }

        try
        {
            // Cleared before the request is sent, so it stays cleared even if the service refuses
            // or the call throws.
            SettingsManager.HasPendingVersionUpdate = false;
            
            if (await updaterClientConnection.TryUpdateAsync(filePath).ConfigureAwait(false))
            {
                return (true, null);
            }

            Log.Warn("Update service could not start the installer, check service logs");
        }
        catch (Exception e)
        {
            Log.Warn("Could not send update message to service with reason " + e.Message);
        }

        return (false, new ErrorMessage(Shared.Client.Resources.DisplayMessages.ClientUpdateStartError));
    }
}
