/*
 * Wraps a StreamJsonRpc connection to the VPN driver, which is created from a text communication
 * channel and the given service. One semaphore serializes connecting, closing, notifications and
 * requests, so the connection is never swapped or disposed during a call. ConnectAsync replaces
 * any existing connection. The current connection's Disconnected event is re-raised as
 * OnDisconnected. Without a connection, calls do nothing, and the typed request returns default.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;
using Microsoft.VisualStudio.Threading;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnRpc
    {
        private JsonRpc? _rpc;
        private VpnDriverRpcService? _service;
        private ITextCommunicationFactory? _communicationFactory;
        /// <summary>
        /// A count of one means only a single operation uses _rpc at a time.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;

        public delegate void DisconnectedDelegate();

        public event DisconnectedDelegate? OnDisconnected;

        public VpnRpc(VpnDriverRpcService service, ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            _service = service;
            _communicationFactory = vpnDriverCommunicationFactory;
            _semaphore = new SemaphoreSlim(1, 1);
        }

        public async Task CloseAsync()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                CloseCore();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private void CloseCore()
        {
            if (_rpc == null)
            {
                Log.Warn("RPC not started");
                return;
            }

            // Unsubscribing before Dispose keeps a deliberate close from raising OnDisconnected.
            _rpc.Disconnected -= RpcOnDisconnected;
            _rpc.Dispose();
            _rpc = null;
        }

        public async Task ConnectAsync()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // Reconnecting closes the old connection first, so only one JsonRpc is ever
                // attached.
                if (_rpc != null)
                {
                    Log.Debug("RPC already started");
                    CloseCore();
                }

                try
                {
                    // Any failure while building or starting is rethrown as IOException, with the
                    // original exception kept as the inner exception.
                    var communication = _communicationFactory.Create();
                    _rpc = JsonRpcFactory.CreateJsonRpc(
                        communication,
                        "VpnRpc",
                        _service);
                    // Subscribing before StartListening means a disconnect right after start is
                    // not missed.
                    _rpc.Disconnected += RpcOnDisconnected;
                    _rpc.StartListening();
                }
                catch (Exception ex)
                {
                    throw new System.IO.IOException(ex.Message, ex);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private void RpcOnDisconnected(object? sender, JsonRpcDisconnectedEventArgs e)
        {
            OnDisconnected?.Invoke();
        }

        [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        public async Task NotificationAsync(string method, object? parameter)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // Notifications are fire-and-forget: the semaphore covers only issuing the call,
                // and send failures are not observed here. A null parameter uses the overload
                // without arguments.
                if (parameter == null)
                {
                    _rpc?.NotifyAsync(method).Forget();
                }
                else
                {
                    _rpc?.NotifyWithParameterObjectAsync(method, parameter).Forget();
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        public async Task RequestAsync(string method, object? parameters, int? timeoutMilliseconds)
        {
            // One token bounds both the semaphore wait and the remote call. The semaphore is held
            // until the call completes or times out, so a slow request blocks every other
            // operation.
            using var tokenSource = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
            await _semaphore.WaitAsync(tokenSource.Token).ConfigureAwait(false);
            try
            {
                if (_rpc != null)
                {
                    await _rpc.InvokeWithParameterObjectAsync(method, parameters, tokenSource.Token).ConfigureAwait(false);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        public async Task<T?> RequestAsync<T>(string method, object? parameters)
        {
            // Uses the helper's default timeout. With no connection it returns default for T,
            // which callers cannot tell apart from a real default result.
            using var tokenSource = CommunicationHelper.GetTimeoutTokenSource();
            await _semaphore.WaitAsync(tokenSource.Token).ConfigureAwait(false);
            try
            {
                if (_rpc != null)
                {
                    return await _rpc.InvokeWithParameterObjectAsync<T?>(method, parameters, tokenSource.Token).ConfigureAwait(false);
                }
            }
            finally
            {
                _semaphore.Release();
            }

            return default;
        }
    }
}
