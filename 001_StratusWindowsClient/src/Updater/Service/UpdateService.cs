/*
 * Runs the updater's background service. On start it registers a fatal-log handler for unhandled
 * exceptions, launches cleanup of installer temp files, leftover upgrade files and the
 * Updater\Current folder as fire-and-forget tasks, then starts the pipe server that passes
 * requests to the installer. The upgrade folder location is read from the registry once, at
 * construction, and disposal cancels the shared token so that cleanup retries stop waiting.
 */
using System.Threading;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Interfaces;
using Shared.Utility;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Updater.Service
{
  public class UpdateService : ISystemService, IAsyncDisposable
  {
    /// <summary>
    /// Because the loop bound uses &lt;=, the upgrade folder gets up to four removal attempts:
    /// attempts 0, 1 and 2 are normal, and attempt 3 sets forceRemove.
    /// </summary>
    private const int MaxTriesRemoveUpgradeFolder = 3;
    private const int RemoveUpgradeFolderWaitTime = 1000;

    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly UpdaterPipeServer _updaterPipeServer;
    private readonly Installer _installer;
    private readonly string? _upgradeDir;

    public UpdateService()
    {
      _installer = new Installer("/S /X");
      _updaterPipeServer = new UpdaterPipeServer(
        _installer,
        "evsatix.updater.service",
        "UpdaterPipeServer"
      );

      _upgradeDir = RegistryManager.ReadRegValue(
        RegistryQueries.RegistryUpdaterUpgradeLocationQuery
      );
    }

    public ValueTask DisposeAsync()
    {
      _updaterPipeServer.Dispose();
      _installer.Dispose();

      // Cancelling wakes any pending retry wait in CleanUpgradeFiles and ends its loop.
      _cancellationTokenSource.Cancel();

      return ValueTask.CompletedTask;
    }

    private void RemoveTasks(CancellationToken cancellationToken)
    {
      // The three cleanups run independently and are not awaited, so starting the service does not
      // wait on them.
      _ = Task.Run(CleanInstallerTempFolder, cancellationToken);

      Log.Debug("Check for upgrade leftovers to remove");
      _ = Task.Run(() => CleanUpgradeFiles(cancellationToken), cancellationToken);

      _ = Task.Run(CleanUpdaterCurrentFiles, cancellationToken);
    }

    private static void CleanInstallerTempFolder()
    {
      try
      {
        Filesystem.RemoveFilesInFolder(ProgramPaths.TempEvsaTixPath);
      }
      catch (Exception)
      {
        Log.Warn("Failed to clean installer temp folder.");
      }
    }

    private void CleanUpgradeFiles(CancellationToken cancellationToken)
    {
      string? upgraded = RegistryManager.ReadRegValue(
        RegistryQueries.RegistryUpdaterUpgradedQuery
      );
      // Only a registry flag of "1" marks a finished upgrade; any other value, or a missing one,
      // skips this cleanup.
      if (upgraded != "1")
      {
        return;
      }

      Log.Debug("Service has been upgraded, remove leftover files");

      // Remove upgrade folder with retries to avoid upgrade files lingering.
      for (int i = 0; i <= MaxTriesRemoveUpgradeFolder && !cancellationToken.IsCancellationRequested; i++)
      {
        bool forceRemove = i == MaxTriesRemoveUpgradeFolder;

        if (
          _upgradeDir != null &&
          Filesystem.RemoveFolder(_upgradeDir, forceRemove)
        )
        {
          Log.Info("Upgrade files successfully removed");
          // Resetting the flag to "0" keeps later starts from repeating the cleanup.
          RegistryManager.WriteRegValue(
            RegistryQueries.RegistryUpdaterUpgradedQuery,
            "0"
          );
          return;
        }

        // Wait before retry.
        _ = cancellationToken.WaitHandle.WaitOne(RemoveUpgradeFolderWaitTime);
      }

      Log.Warn("Upgrade folder could not be fully removed");
    }

    private static void CleanUpdaterCurrentFiles()
    {
      string? appDir =
        RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationInstallationDirectory);
      if (appDir is null)
      {
        return;
      }

      string updaterCurrentDir = Path.Combine(appDir, "Updater", "Current");
      _ = Filesystem.RemoveFolder(updaterCurrentDir, forceRemove: false);
    }

    public Task StartServiceAsync(bool blocking = false)
    {
      AppDomain currentDomain = AppDomain.CurrentDomain;
      currentDomain.UnhandledException += (_, args) =>
      {
        Exception exception = (Exception)args.ExceptionObject;
        Log.Fatal("Update service".CreateCallerLog($"Unhandled exception '{exception}'"));
      };

      RemoveTasks(_cancellationTokenSource.Token);
      _updaterPipeServer.Start();

      return Task.CompletedTask;
    }
  }
}
