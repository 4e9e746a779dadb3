/*
 * Base for service-mode updaters. TriggerVersionUpdateAsync asks the subclass through
 * CanTriggerUpdate, then starts a download into the temp folder. The downloader's completion event
 * stores the path and installs, and its error event reports failure. Installing checks the path,
 * verifies the certificate, runs the installer with the subclass's InstallerArgs and checks the
 * exit code. Any failure calls OnUpdateError and success calls OnUpdateSuccessfullyFinished, which
 * lets subclasses reset or keep their gating state.
 */
using System.Diagnostics;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Stratus.WindowsClient.Updater;

public abstract class WindowsServiceVersionUpdateLogic : IVersionUpdateLogic
{
    private readonly FileDownloader _fileDownloader;
    private string _filePath;
    private string _downloadUrl;
    /// <summary>
    /// Command-line arguments each subclass passes to the installer.
    /// </summary>
    protected abstract string InstallerArgs { get; }

    protected WindowsServiceVersionUpdateLogic()
    {
        _fileDownloader = new FileDownloader(Path.GetTempPath());
        // Subscribed in the constructor, so a finished download goes straight to installing
        // without another call.
        _fileDownloader.OnDownloadCompletedAsync += OnDownloadCompleteAsync;
        _fileDownloader.OnDownloadErroredAsync += OnDownloadErrorAsync;
    }

    private async Task OnDownloadCompleteAsync(string filePath, bool forceUpdate, bool _)
    {
        // Stored so the parameterless StartUpdatingAsync can later install the same file again.
        _filePath = filePath;
        await StartUpdatingAsync(filePath).ConfigureAwait(false);
    }

    private Task OnDownloadErrorAsync(Exception exception)
    {
        Log.Error("Client update download error: $" + _downloadUrl + " , $" + exception.Message);
        Log.Debug(exception.ToString());
        OnUpdateError();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Test if we are able to trigger an update (like making sure we don't download updates multiple times)
    /// </summary>
    /// <returns>The updater can or can't start a new update</returns>
    protected abstract bool CanTriggerUpdate();

    /// <summary>
    /// Callback that gets triggered when the update failed
    /// </summary>
    protected abstract void OnUpdateError();

    /// <summary>
    /// Callback that gets triggered when the update successfully ended
    /// </summary>
    protected abstract void OnUpdateSuccessfullyFinished();

    /// <summary>
    /// Returns true once the download has been started, not when installing finishes; the install
    /// outcome arrives later through the callbacks.
    /// </summary>
    public Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate) 
  {
        if (!CanTriggerUpdate())
        {
            Log.Warn("Could not trigger update");
            return Task.FromResult(false);
        }

        _fileDownloader.Download(url, forceUpdate);
        _downloadUrl = url;

        return Task.FromResult(true);
    }
    /// <summary>
    /// Always false, because this updater installs right after the download instead of keeping an
    /// update pending.
    /// </summary>
    public bool HasPendingVersionUpdate() => false;
    public virtual async Task<(bool, ErrorMessage?)> StartUpdatingAsync()
    {
        bool succeeded = await StartUpdatingAsync(_filePath).ConfigureAwait(false);
        return (succeeded, null);
    }

    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    /// <summary>
    /// Runs synchronously and wraps its result in a completed task; each failing step calls
    /// OnUpdateError once before returning false.
    /// </summary>
    protected Task<bool> StartUpdatingAsync(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            Log.Error("Update failed, filepath is missing");
            OnUpdateError();
            return Task.FromResult(false);
        }

        if (!Verification.VerifyCert(filePath))
        {
            Log.Error("Could not verify certificate to run auto-update");
            OnUpdateError();
            return Task.FromResult(false);
        }

        Log.Info("Run headless installer");

        if (!InstallerUtils.RunInstaller(filePath, InstallerArgs, out int exitCode))
        {
            OnUpdateError();
            return Task.FromResult(false);
        }
        
        if(!InstallerUtils.VerifyExitCode(exitCode))
        {
            Log.Error($"Installer failed with exit code: {exitCode}");
            OnUpdateError();
            return Task.FromResult(false);
        }
        
        OnUpdateSuccessfullyFinished();
        return Task.FromResult(true);
    }
}
