/*
 * Runs a download-then-install update. TriggerVersionUpdateAsync raises Downloading and hands the
 * URL to a FileDownloader, whose completion and error events return to the handlers subscribed in
 * the constructor. A finished download is verified, passed to OnDownloadComplete and marked
 * pending in settings. It is then either offered to listeners as a Complete result or installed at
 * once when forced. Subclasses supply StartUpdatingAsync and may override the hooks.
 */
using Path = System.IO.Path;
using File = System.IO.File;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        /// <summary>
        /// Listeners receive Downloading, Error or Complete results, raised through
        /// AsyncEvent.InvokeAsync.
        /// </summary>
        public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

        protected readonly ISettingsManager SettingsManager;
        private readonly FileDownloader _fileDownloader;
        protected readonly string InstallerDownloadTempPath;
        /// <summary>
        /// Remembers the last URL, so re-triggering the same URL keeps the pending flag while a new
        /// URL resets it.
        /// </summary>
        private string? _lastTriggeredUrl;

        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath)
            : this(settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
        {
        }

        // Constructor performs dependency injection.
        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            InstallerDownloadTempPath = installerDownloadTempPath;
            SettingsManager = settingsManager;
            _fileDownloader = fileDownloader;
            _fileDownloader.OnDownloadCompletedAsync += HandleOnDownloadCompletedAsync;
            _fileDownloader.OnDownloadErroredAsync += HandleOnDownloadErrorAsync;
        }

        /// <summary>
        /// Always returns true, and the result of OnTriggerUpdate is ignored. The outcome of the
        /// download arrives later through the downloader's events. For example, triggering A, then
        /// A again, leaves the pending flag as it was; triggering B afterwards sets it to false.
        /// </summary>
        public async Task<bool> TriggerVersionUpdateAsync(string? url, bool forceUpdate)
        {
            // Let the client know the update has been triggered
            OnTriggerUpdate(url);

            // Check if update has already beed downloaded
            if (url != _lastTriggeredUrl)
            {
                _lastTriggeredUrl = url;
                SettingsManager.HasPendingVersionUpdate = false;
            }

            // Only download the update now
            // Updating the executable and its dependencies will be handled when the client exits
            await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Downloading)).ConfigureAwait(false);
            _fileDownloader.Download(url, forceUpdate);
            return true;
        }

        /// <summary>
        /// For a cached file, only the file name is kept and joined onto the temp path, so a cached
        /// "x/setup.bin" is handled as InstallerDownloadTempPath/setup.bin.
        /// </summary>
        private async Task HandleOnDownloadCompletedAsync(string filePath, bool forceUpdate, bool cachedFile)
        {
            // If the file is a caching file then use the temporary path
            var downloadFilePath = cachedFile ? Path.Combine(InstallerDownloadTempPath, Path.GetFileName(filePath)) : filePath;
            // An unverified file is deleted and the pending flag is left unchanged, so no update
            // is offered for it; its tag is dropped so that a retry downloads it again.
            if (!await VerifyInstallerAsync(downloadFilePath).ConfigureAwait(false))
            {
                Log.Warn("Installer was downloaded but not verified");

                // Delete the file anyway; tolerate missing directory.
                try { File.Delete(downloadFilePath); }
                catch (DirectoryNotFoundException) { }
                _fileDownloader.ClearCache();
                await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error)).ConfigureAwait(false);
                return;
            }

            Log.Info("Package download finished to '" + downloadFilePath + "'");
            try
            {
                OnDownloadComplete(downloadFilePath);
            }
            catch (Exception)
            {
                // If the hook throws, the handler stops silently. The pending flag is not set and
                // no further state event is raised, so listeners are left at Downloading.
                return;
            }

            // The flag is set before any listener is notified, so HasPendingVersionUpdate already
            // reports true when the Complete result arrives.
            SettingsManager.HasPendingVersionUpdate = true;
            if (!forceUpdate)
            {
                // Without forcing, the Complete result carries StartUpdatingAsync so a listener
                // chooses when to install; UpdateLink stays null.
                await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(StartUpdatingAsync, null)).ConfigureAwait(false);
                return;
            }

            // A forced update installs at once, and success raises no further event.
            var (success, error) = await StartUpdatingAsync();
            if (success)
            {
                return;
            }

            // On failure, the error's message is logged, or a fixed text when no error was
            // returned, and then Error is raised.
            Log.Error(error?.Message ?? "Automatic software upgrade failed.");
            await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error)).ConfigureAwait(false);
        }

        public abstract Task<(bool, ErrorMessage?)> StartUpdatingAsync();

        protected virtual bool OnTriggerUpdate(string? url) => true;
        protected virtual void OnDownloadComplete(string filePath) { }
        /// <summary>
        /// By default every installer passes verification.
        /// </summary>
        protected virtual Task<bool> VerifyInstallerAsync(string filePath) => Task.FromResult(true);

        /// <summary>
        /// The exception itself is not used. Listeners only get an Error state, and the pending
        /// flag is left unchanged.
        /// </summary>
        private async Task HandleOnDownloadErrorAsync(Exception exception) => await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error)).ConfigureAwait(false);

        public bool HasPendingVersionUpdate() => SettingsManager.HasPendingVersionUpdate;
    }
}
