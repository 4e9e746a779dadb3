/*
 * Accepts a request to install from a local file, copies that file to a uniquely named temp file,
 * narrows its permissions and checks its certificate. Only after that check passes does it run the
 * installation on a background task. A lock and an in-progress flag let only one installation run
 * at a time, and the flag stays set until the background task ends. The installation closes the
 * client, starts the progress UI, and runs the installer up to 15 times. After each failed run it
 * asks the user whether to retry and waits a backoff delay before the next run. The UI, runner,
 * process closer and sleeper are injected so each can be replaced.
 */
namespace Stratus.WindowsClient.Updater.Service
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using Shared.Base.Stream;
    using Shared.Base.Stream.Interfaces;
    using Shared.Base.Types;
    using Shared.Debug;
    using Shared.Utility;
    using StreamJsonRpc;
    using WindowsUtils.Pipe;

    public class Installer : IInstaller, IDisposable
    {
        /// <summary>
        /// 150 MiB, which is 157,286,400 bytes; larger source files are rejected before any copy.
        /// </summary>
        private const long AllowedMaxFileSize = 150L * 1024 * 1024;
        private const int InstallerCopyMaxRetries = 3;
        private const int InstallerCopyTimeout = 500;
        /// <summary>
        /// Upper bound on installer runs per installation; the last failure ends it without asking
        /// the user.
        /// </summary>
        private const int MaxInstallerAttempts = 15;

        /// <summary>
        /// Size shown in the log in decimal megabytes: 157,286,400 / 1,000,000 = 157.2864, rounded
        /// up to 158.
        /// </summary>
        private static readonly decimal AllowedMaxFileSizeMb = Math.Ceiling(AllowedMaxFileSize / 1000000m);

        private readonly string _installerArgs;
        private readonly IInstallationUiFactory _installationUiFactory;
        private readonly IInstallerRunner _installerRunner;
        private readonly IEvsatixProcessController _evsatixProcessController;
        private readonly ISleeper _sleeper;

        private readonly object _installationLock;
        /// <summary>
        /// Set under _installationLock in RunFromPath and kept true until the background
        /// installation finishes, so any request in between gets false.
        /// </summary>
        private bool _installationInProgress;

        public bool InstallationInProgress => _installationInProgress;

        /// <summary>
        /// Default wiring; the other constructor lets each collaborator be supplied.
        /// </summary>
        public Installer(string installerArgs) : this(
            installerArgs,
            new InstallationUiFactory(),
            new InstallerRunner(),
            new EvsatixProcessController(),
            new Sleeper())
        {
        }

        public Installer(
            string installerArgs,
            IInstallationUiFactory uiFactory,
            IInstallerRunner installerRunner,
            IEvsatixProcessController processController,
            ISleeper sleeper)
        {
            _installerArgs = installerArgs;
            _installationUiFactory = uiFactory;
            _installerRunner = installerRunner;
            _evsatixProcessController = processController;
            _sleeper = sleeper;
            _installationLock = new object();
        }

        public bool RunFromPath(string path)
        {
            // A fresh GUID in each name keeps concurrent or leftover copies from colliding in the
            // temp folder.
            var tempInstallerPath = Path.Combine(
                Resources.ProgramPaths.TempEvsaTixPath,
                Guid.NewGuid().ToString() + " installer.exe");

            Log.Info($"Installer file will be copied to {tempInstallerPath}");

            // Ignore new installations if one is already in progress
            lock (_installationLock)
            {
                if (_installationInProgress)
                {
                    Log.Warn("An installation is already in progress");
                    return false;
                }

                _installationInProgress = true;
                bool verified;
                try
                {
                    verified = RunAndVerifyInstaller(path, tempInstallerPath);
                }
                catch
                {
                    _installationInProgress = false;
                    throw;
                }

                if (!verified)
                {
                    // We only remove the temp installer if verification failed.
                    // If it succeeded we remove the file on the installer process.
                    Filesystem.RemoveFileIfExists(tempInstallerPath);
                    Log.Info("Auto-update failed.");
                    _installationInProgress = false;
                    return false;
                }
            }
            
            // Run installation on its own thread to avoid blocking the channel
            Task.Run(async () =>
            {
                await StartInstallationAsync(tempInstallerPath).ConfigureAwait(false);
                _installationInProgress = false;
            });

            return true;
        }

        public void Dispose()
        {
            _installationInProgress = false;
        }

        private static bool RunAndVerifyInstaller(string path, string tempInstallerPath)
        {
            // Do not install through network path
            if (new Uri(path).IsUnc)
            {
                Log.Warn($"Installer in path {path} is on a network drive");
                return false;
            }

            if (File.Exists(path) == false)
            {
                Log.Warn($"Could not locate installer in path '{path}'.");
                return false;
            }

            var success = false;
            // Each outer pass calls RobustCopy, which itself tries up to three copies, so there
            // can be up to nine copy attempts with 500 ms pauses between them.
            for (var i = 0; i < InstallerCopyMaxRetries; i++)
            {
                success = RobustCopy(path, tempInstallerPath);
                if (success)
                {
                    break;
                }

                Thread.Sleep(InstallerCopyTimeout);
            }

            if (!success)
            {
                Log.Warn("Failed to copy and set permissions of installer file.");
                return false;
            }

            // Permissions are narrowed on the copy before its certificate is checked, and that
            // same copy is the file later run.
            if (!RestrictedPermissions(tempInstallerPath))
            {
                return false;
            }

            if (!Verification.VerifyCert(tempInstallerPath))
            {
                Log.Warn("Certificate could not be verified");
                return false;
            }

            return true;
        }

        private static bool RobustCopy(string path, string tempInstallerPath, int copyRetries = InstallerCopyMaxRetries)
        {
            long fileSize;
            try
            {
                var fileInfo = new FileInfo(path);
                fileSize = fileInfo.Length;
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to get file info from '{path}' with reason '{e.Message}'.");
                return false;
            }

            // The length read once above serves both as the limit check and as the expected size
            // passed to CopyAndVerifySize.
            if (fileSize > AllowedMaxFileSize)
            {
                Log.Warn($"Installer in path '{path}' is bigger than '{AllowedMaxFileSizeMb}' MB.");
                return false;
            }

            // Create the folder in case it doesn't exist
            // We can continue installing even if creation fails
            try
            {
                Filesystem.CreateDirectory(Path.GetDirectoryName(tempInstallerPath) ?? "");
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to create directory. Reason: '{e.Message}.'");
            }

            var success = false;
            for (var i = 0; i < copyRetries; i++)
            {
                // A partial file left by a failed attempt is removed before the next copy.
                Filesystem.RemoveFileIfExists(tempInstallerPath);
                success = Filesystem.CopyAndVerifySize(path, tempInstallerPath, fileSize);
                if (success)
                {
                    break;
                }

                Thread.Sleep(InstallerCopyTimeout);
            }

            if (!success)
            {
                Log.Warn("Failed to copy installer file.");
                return false;
            }

            return true;
        }

        private static bool RestrictedPermissions(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                var fileSecurity = fileInfo.GetAccessControl();
                // Turns off inheritance without keeping inherited rules, then removes each rule
                // read back, so the only entry left is full control for the account this process
                // runs as.
                fileSecurity.SetAccessRuleProtection(true, false);
                var rules = fileSecurity.GetAccessRules(true, true, typeof(NTAccount));
                foreach (FileSystemAccessRule rule in rules)
                {
                    fileSecurity.RemoveAccessRule(rule);
                }

                using var currentUser = WindowsIdentity.GetCurrent();
                fileSecurity.AddAccessRule(new FileSystemAccessRule(currentUser.Name, FileSystemRights.FullControl, AccessControlType.Allow));
                fileInfo.SetAccessControl(fileSecurity);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn($"Permission failure '{e.Message}'.");
                return false;
            }
        }

        /// <summary>
        /// Catches and logs every exception, so the background task in RunFromPath always reaches
        /// the line that clears the in-progress flag.
        /// </summary>
        private async Task StartInstallationAsync(string path)
        {
            Log.Info("Running verified installer");
            try
            {
                await InstallClientAsync(path).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Warn($"Failure during installation {e.Message} and reason {e.StackTrace}");
            }
        }

        private async Task InstallClientAsync(string installerPath)
        {
            // The using disposes the UI on every return path, which sends it exit and terminates
            // it if it does not close.
            using var updaterUi = _installationUiFactory.Create();
            // The client is closed before the UI and the installer start.
            _evsatixProcessController.CloseEvsatix();
            Log.Debug("Starting installer UI");
            if (!updaterUi.Start())
            {
                Log.Warn("Could not start updater UI");
                return;
            }

            // After each failed run the user is asked; if the user chooses retry, the UI shows
            // progress again and the loop waits the backoff for that attempt number before the
            // next run.
            for (var attempt = 1; attempt <= MaxInstallerAttempts; ++attempt)
            {
                Log.Info("Show installation");
                updaterUi.Show();
                // A run counts as a success only when RunInstaller returns true and the exit code
                // passes VerifyExitCode; in every other case the exit code is logged as a failure.
                if (_installerRunner.RunInstaller(installerPath, _installerArgs, out var exitCode))
                {
                    if (_installerRunner.VerifyExitCode(exitCode))
                    {
                        Log.Info("Client successfully installed.");
                        return;
                    }
                }

                Log.Warn($"Installer failed with exit code {exitCode}");
                if (attempt == MaxInstallerAttempts)
                {
                    Log.Warn($"Maximum installation attempts ({MaxInstallerAttempts}) reached. Installation did not complete successfully.");
                    return;
                }

                var shouldRetry = await updaterUi.ShowRetryAndGetInputAsync().ConfigureAwait(false);
                if (shouldRetry == false)
                {
                    Log.Info("User pressed cancel");
                    return;
                }

                Log.Info("Retry installation");
                updaterUi.ShowProgress();

                var delay = Time.ComputeBackoff(attempt);
                // Blocks the background thread that RunFromPath started.
                _sleeper.Sleep(delay);
            }
        }
    }
}
