/*
 * Starts the client's UI executable in updater progress mode as the current user and drives it
 * over a named-pipe JSON-RPC connection. Start reads the executable path from the registry,
 * launches the process, then connects to the pipe. Show, ShowProgress and Exit send notifications
 * that expect no reply, while ShowRetryAndGetInputAsync waits for a bool answer from the UI. Every
 * send throws IOException when no connection was made. Dispose asks the UI to exit, waits for it,
 * and terminates it if it is still running.
 */
namespace Stratus.WindowsClient.Updater.Service
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Threading;
    using Shared.Base.Types;
    using Shared.Communication;
    using Shared.Communication.Rpc.Factory;
    using Shared.Debug;
    using StreamJsonRpc;
    using WindowsUtils.Pipe;
    using WindowsUtils;
    using WindowsUtils.Registry;
    using Resources;

    public class InstallationUi : IInstallationUi, IDisposable
    {
        private const string UiParams = " --updater progress";

        private const string PipeName = "evsatix.updater.ui";
        private const int UiConnectionTimeout = 10;
        /// <summary>
        /// Milliseconds Dispose waits for the UI to exit after the exit notification before it
        /// terminates the process.
        /// </summary>
        private const int ExitTimeout = 5000;

        private readonly PipeClientFactory _clientPipeFactory = new PipeClientFactory(PipeName, UiConnectionTimeout);

        /// <summary>
        /// Null until StartClientConnection succeeds, and it stays null if the pipe connect fails,
        /// which makes every later send throw IOException.
        /// </summary>
        private JsonRpc? _jsonRpc;
        /// <summary>
        /// Launch result kept so Dispose can wait on or terminate the UI; it is cleared at the end
        /// of Dispose.
        /// </summary>
        private ProcessExtensions.ProcessInformation? _process;

        public void Dispose()
        {
            Log.Debug($"Dispose installer UI");
            // An IOException here means no connection existed, so only a warning is logged and the
            // wait below still runs.
            try
            {
                Exit();
            }
            catch (IOException e)
            {
                Log.Warn(e.Message);
            }

            // Kill installer if frozen (show countdown for exit)
            try
            {
                var process = ProcessExtensions.GetProcess(_process);
                // The comparison with false holds only when a process was found and did not exit
                // within 5000 ms; a null result skips termination.
                if (process?.WaitForExit(ExitTimeout) == false)
                {
                    Log.Debug($"Terminate installer UI");
                    ProcessExtensions.TerminateProcess(_process);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e.Message);
            }

            _process = null;
        }

        public bool Start()
        {
            var baseDir = Path.GetDirectoryName(AppContext.BaseDirectory);
            if (baseDir == null)
            {
                Log.Error("Could not get assembly path for updater ui");
                return false;
            }

            // The UI executable path comes from the registry, and its directory becomes the
            // working directory; an empty value stops Start with false.
            var programPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationUiExecutable);
            var workingDir = Path.GetDirectoryName(programPath);

            Log.Debug($"$Start update UI - Path: '{programPath}', WorkingDir: '{workingDir}'");
            if (string.IsNullOrEmpty(programPath))
            {
                Log.Error($"Could not locate update UI path: '{programPath}'");
                return false;
            }

            // A null result means the launch failed, and no pipe connection is attempted.
            _process = ProcessExtensions.StartProcessAsCurrentUser(programPath, UiParams, workingDir, true);
            if (_process == null)
            {
                Log.Error("Ui process handle is invalid");
                return false;
            }

            Log.Debug("Starting client connection");
            // Connection failures are only logged, so Start still returns true with _jsonRpc left
            // null.
            StartClientConnection();

            return true;
        }

        private void StartClientConnection()
        {
            try
            {
                var communication = _clientPipeFactory.Create();
                _jsonRpc = JsonRpcFactory.CreateJsonRpc(communication, "InstallationUiRpc");
                _jsonRpc.StartListening();
            }
            catch (Exception e)
            {
                Log.Warn($"Could not start installation UI pipe connection due to {e.Message}");
            }
        }

        public void Show()
        {
            SendRpcNotification("show");
        }

        public void ShowProgress()
        {
            SendRpcNotification("progress");
        }

        public Task<bool> ShowRetryAndGetInputAsync()
        {
            return SendRpcCommandAsync("retry_with_input");
        }

        private void Exit()
        {
            SendRpcNotification("exit");
        }

        private void SendRpcNotification(string api)
        {
            Log.Debug($"Sending client ui command {api}");

            if (_jsonRpc == null)
            {
                throw new IOException($"Could not send command, connection doesn't exist");
            }

            using var timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource();
            // The notification is sent without waiting for any reply from the UI.
            _jsonRpc.NotifyAsync(api).WithCancellation(timeoutTokenSource.Token);
        }

        [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        private async Task<bool> SendRpcCommandAsync(string api)
        {
            Log.Debug($"Sending client ui command {api}");

            if (_jsonRpc == null)
            {
                throw new IOException($"Could not send command, connection doesn't exist");
            }

            // Unlike the notifications, this awaits the UI's bool answer, which is how
            // InstallClientAsync waits for the user's retry or cancel choice; the helper is given
            // -1 here instead of its default.
            using var timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource(-1);
            return await _jsonRpc
                .InvokeWithParameterObjectAsync<bool>(api, cancellationToken: timeoutTokenSource.Token)
                .ConfigureAwait(false);
        }
    }
}
