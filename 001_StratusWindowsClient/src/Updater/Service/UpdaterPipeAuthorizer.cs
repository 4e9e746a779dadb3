/*
 * Hosts the updater's named-pipe JSON-RPC server and decides which connecting processes may use
 * it. UpdaterPipeServer builds a pipe server with a user access rule and a connection authorizer.
 * It subscribes to new connections before starting and binds each connection to a
 * ClientJsonRpcService over the installer. UpdaterPipeAuthorizer gets the caller's process ID from
 * the pipe and the executable path from that ID. It accepts the caller when the path exists and
 * its certificate verifies, and it returns a reason with each rejection. Its lookups are
 * delegates, so each one can be replaced.
 */
namespace Stratus.WindowsClient.Updater.Service
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using Shared.Base.Stream;
    using Shared.Base.Stream.Interfaces;
    using Shared.Cryptography;
    using Shared.Debug;
    using StreamJsonRpc;
    using static Stratus.WindowsClient.WindowsUtils.ProcessExtensions;

    internal class UpdaterPipeAuthorizer
    {
        /// <summary>
        /// Each delegate defaults to the Windows lookup below when its constructor argument is
        /// null.
        /// </summary>
        private readonly Func<NamedPipeServerStream, uint?> _tryGetClientProcessId;
        private readonly Func<uint, string> _getProcessPath;
        private readonly Func<string, bool> _verifyCert;
        private readonly bool _skipCallerVerification;

        public UpdaterPipeAuthorizer(
            Func<NamedPipeServerStream, uint?>? tryGetClientProcessId = null,
            Func<uint, string>? getProcessPath = null,
            Func<string, bool>? verifyCert = null,
            Func<bool>? isOwnExecutableSigned = null)
        {
            _tryGetClientProcessId = tryGetClientProcessId ?? TryGetClientProcessId;
            _getProcessPath = getProcessPath ?? GetProcessPath;
            _verifyCert = verifyCert ?? Verification.VerifyCert;
            // Worked out once at construction: a service build that carries no certificate turns off
            // caller checks for this instance's lifetime.
            _skipCallerVerification = !(isOwnExecutableSigned ?? IsOwnExecutableSigned)();
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: process ID, path lookup, path
        /// existence, then signature. Exceptions from the lookups become rejections that carry
        /// their message.
        /// </summary>
        public (bool Authorized, string? Reason) IsAuthorized(NamedPipeServerStream pipeServer)
        {
            var processId = _tryGetClientProcessId(pipeServer);
            if (processId is null)
            {
                var missingProcessReason = "Could not determine updater pipe caller process ID.";
                Log.Warn(missingProcessReason);
                return (false, missingProcessReason);
            }

            string? callerPath;
            try
            {
                callerPath = _getProcessPath(processId.Value);
            }
            catch (Exception e)
            {
                var pathReason = $"Failed to resolve updater pipe caller path for process '{processId.Value}': {e.Message}";
                Log.Warn(pathReason);
                return (false, pathReason);
            }

            // Blank paths and paths that no longer exist are rejected before the signature step,
            // even when caller checks are skipped.
            if (string.IsNullOrWhiteSpace(callerPath) || File.Exists(callerPath) == false)
            {
                var invalidPathReason = $"Updater pipe caller process '{processId.Value}' does not have a valid executable path.";
                Log.Warn(invalidPathReason);
                return (false, invalidPathReason);
            }

            // Reached only for a service executable with no certificate; any caller whose
            // executable exists is then accepted.
            if (_skipCallerVerification)
            {
                Log.Warn($"Updater service executable is not signed, so skipping caller signature check for '{callerPath}' (PID {processId.Value}). This should only happen on developer/debug builds.");
                return (true, null);
            }

            try
            {
                // Both a false result and an exception from the certificate check lead to
                // rejection.
                if (_verifyCert(callerPath) == false)
                {
                    var signatureReason = $"Updater pipe caller process '{processId.Value}' is not signed with an accepted Evsatix certificate.";
                    Log.Warn(signatureReason);
                    return (false, signatureReason);
                }
            }
            catch (Exception e)
            {
                var signatureReason = $"Failed to verify caller signature for updater pipe caller process '{processId.Value}': {e.Message}";
                Log.Warn(signatureReason);
                return (false, signatureReason);
            }

            Log.Info($"Authorized updater pipe caller '{callerPath}' (PID {processId.Value}).");
            return (true, null);
        }

        /// <summary>
        /// Returns false only for an executable that carries no certificate; a signed one whose
        /// chain or publisher fails the check still counts as signed, so caller checks stay on.
        /// </summary>
        private static bool IsOwnExecutableSigned()
        {
            var ownExecutablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(ownExecutablePath))
            {
                Log.Warn("Updater service executable path could not be determined; not skipping caller signature check.");
                return true;
            }

            try
            {
                return CertificateExtensions.GetAppCertificate(ownExecutablePath) != null;
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to verify signature of updater service executable '{ownExecutablePath}': {e.Message}. Not skipping caller signature check.");
                return true;
            }
        }

        private static uint? TryGetClientProcessId(NamedPipeServerStream pipeServer)
        {
            // Null when the pipe client's process ID can't be read; IsAuthorized then rejects the
            // connection.
            return PipeSystemWrapper.GetNamedPipeClientProcessId(pipeServer?.SafePipeHandle, out var processId)
                ? processId
                : null;
        }

        private static string GetProcessPath(uint processId)
        {
            // Opened with limited query rights, which is enough to read the image path. A zero
            // handle becomes an exception carrying the Win32 error, which IsAuthorized reports as
            // a rejection.
            var processHandle = PipeSystemWrapper.OpenProcess(PipeSystemWrapper.ProcessQueryLimitedInformation, false, processId);
            if (processHandle == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"Could not open updater pipe caller process '{processId}'. Win32 error: {error}.");
            }

            try
            {
                // The buffer starts at 260 characters and doubles after each insufficient-buffer
                // error: 260, 520, 1040, and so on until the path fits; any other error throws.
                const int initialPathLength = 260;
                var pathLength = initialPathLength;
                while (true)
                {
                    var path = new StringBuilder(pathLength);
                    var size = path.Capacity;
                    // size goes in as the buffer capacity and comes back as the count of
                    // characters written, so the string is cut at size.
                    if (PipeSystemWrapper.QueryFullProcessImageName(processHandle, 0, path, ref size))
                    {
                        return path.ToString(0, size);
                    }

                    var error = Marshal.GetLastWin32Error();
                    if (error == PipeSystemWrapper.ErrorInsufficientBuffer)
                    {
                        pathLength *= 2;
                        continue;
                    }

                    throw new InvalidOperationException($"Could not query updater pipe caller path for process '{processId}'. Win32 error: {error}.");
                }
            }
            finally
            {
                // The handle is closed whether the query returns a path or throws.
                PipeSystemWrapper.CloseHandle(processHandle);
            }
        }
    }

    public class UpdaterPipeServer : IDisposable
    {
        /// <summary>
        /// Static, so the own-signature check in the authorizer's constructor runs once, and every
        /// server built through the public constructor shares that result.
        /// </summary>
        private static readonly UpdaterPipeAuthorizer CallerAuthorizer = new UpdaterPipeAuthorizer();

        private readonly IInstaller _installer;
        private readonly ICommunicationServer _pipeServer;
        private readonly object _lock = new object();
        private JsonRpc? _jsonRpc;

        /// <summary>
        /// Constructors chain: this one supplies the shared authorizer, the next builds the pipe
        /// server, and the last wires it up; the internal ones accept a different authorizer or
        /// server.
        /// </summary>
        public UpdaterPipeServer(IInstaller installer, string pipeName, string debugName)
            : this(
                installer,
                pipeName,
                debugName,
                new WindowsUtils.Pipe.PipeConnectionAuthorizer(CallerAuthorizer.IsAuthorized))
        {
        }

        internal UpdaterPipeServer(
            IInstaller installer,
            string pipeName,
            string debugName,
            WindowsUtils.Pipe.PipeConnectionAuthorizer connectionAuthorizer)
            : this(installer, CreatePipeServer(pipeName, debugName, connectionAuthorizer))
        {
        }

        internal UpdaterPipeServer(IInstaller installer, ICommunicationServer pipeServer)
        {
            ArgumentNullException.ThrowIfNull(installer);
            ArgumentNullException.ThrowIfNull(pipeServer);

            _installer = installer;
            _pipeServer = pipeServer;
            // Subscribed while the server is still stopped, because CreatePipeServer passes start:
            // false, so no connection opens before the handler is attached.
            _pipeServer.OnConnectionOpen += PipeServerOnConnectionOpen;
        }

        public void Start()
        {
            _pipeServer.Start();
        }

        private void PipeServerOnConnectionOpen(ICommunication communication)
        {
            // Each connection gets its own line-to-message wrapper and JsonRpc, which replaces the
            // one held in _jsonRpc.
            var messageCommunication = new TextLineStreamToMessageCommunication(communication);
            _jsonRpc = Shared.Communication.Rpc.Factory.JsonRpcFactory.CreateJsonRpc(
                messageCommunication,
                "UpdaterServerRpc",
                new ClientJsonRpcService(_installer));
            _jsonRpc.StartListening();
        }

        public void Dispose()
        {
            // Disposes the pipe server, then releases the JsonRpc currently held and clears the
            // field.
            lock (_lock)
            {
                _pipeServer.Dispose();
                if (_jsonRpc != null)
                {
                    _jsonRpc.Dispose();
                }

                _jsonRpc = null;
            }
        }

        private static ICommunicationServer CreatePipeServer(
            string pipeName,
            string debugName,
            WindowsUtils.Pipe.PipeConnectionAuthorizer connectionAuthorizer)
        {
            ArgumentNullException.ThrowIfNull(connectionAuthorizer);

            return new WindowsUtils.Pipe.PipeServerFactory(
                    pipeName,
                    [WindowsUtils.Pipe.PipeServerFactory.UserAccessRule],
                    debugName,
                    connectionAuthorizer: connectionAuthorizer)
                .Create(start: false);
        }
    }
}
