/*
 * Wraps one connection opened through the native shim library, identified by a numeric handle
 * where 0 means not connected. ConnectAsync resolves the target address and opens the handle, and
 * Send and Read then move whole buffers through it synchronously. A short write or a failed read
 * closes the handle and throws. The caller's send buffer and the read scratch buffer are zeroed
 * after use, and payloads are written out only when dump logging is on.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Vpn;

namespace Shared.Ssl
{
    /// <summary>
    /// Communication over an SSL/TLS connection established by the native shim library.
    /// </summary>
    public class SslSocket : Base.Stream.Interfaces.ICommunication
    {
        private Uri _url;
        private string _validationCertificate;
        private Client.Spa.SpaConfig _spa;
        private string _overrideSrcIp;
        private readonly int _timeout;
        /// <summary>
        /// Zero means no open connection. ConnectAsync sets the handle and Dispose resets it, and
        /// Send and Read refuse to run while it is zero.
        /// </summary>
        private uint _czHandle;
        private string _debugName;
        private DateTime _connectionTime;
        private readonly object _disposeLock;

        /// <summary>
        /// Initializes a new instance of the <see cref="SslSocket"/> class.
        /// </summary>
        public SslSocket(Uri url, string validationCertificate, Client.Spa.SpaConfig spa, string overrideSrcIp = null, int? timeout = default, string debugName = "")
        {
            _url = url;
            _validationCertificate = validationCertificate;
            _spa = spa;
            _overrideSrcIp = overrideSrcIp;
            _debugName = debugName;
            // Defaults to 10 when no timeout is given; Read adds its extra timeout on top of this
            // value.
            _timeout = timeout ?? 10;
            _disposeLock = new object();
        }

        /// <inheritdoc/>
        public async Task ConnectAsync(string ipAddress = null)
        {
            if (_czHandle != 0)
            {
                Debug.Log.Debug($"{DebugInformation()} : Connect: Connecting on a already used czHandle");
                throw new InvalidOperationException("There is already existing handle.");
            }

            var hostname = string.Empty;
            var ip = _url?.Host;
            // A supplied ipAddress skips the lookup. Otherwise the host from UrlLookup's result is
            // used, and a null result fails as unresolved.
            var ip46 = ipAddress ?? (await Utility.Url.UrlLookup.LookUpAsync(_url).ConfigureAwait(false)).Item1?.Host;
            if (ip46 == null)
            {
                throw new Ssl.Exceptions.DnsNotResolvedException("Failed to resolve hostname.");
            }
            // IPv6 addresses are bracketed so they compare equal to Uri.Host, which keeps
            // brackets. For example, host "[::1]" and lookup result "::1" match, which leaves
            // hostname empty.
            if (ip46.Contains(':'))
            {
                ip46 = $"[{ip46}]";
            }
            if (ip46 != _url?.Host)
            {
                if (_url != null && !_url.Host.Contains(':') && !IPAddress.TryParse(_url.Host, out _))
                {
                    hostname = _url.Host;
                }
                ip = ip46;
            }
            ip = ip?.Replace("[", string.Empty).Replace("]", string.Empty);

            Debug.Log.Info($"Trying to connect '{hostname}/{ip}' with SPA key name '{_spa?.Name}'.");

            // SPA is set to "none" without an SPA configuration; otherwise the fixed "udp-tcp"
            // mode is used with its name and key.
            var spaMode = _spa == null ? "none" : "udp-tcp";
            _czHandle = SslWrapper.shim_connect(_url?.Host, hostname, ip, _url?.Port ?? 0, _timeout, false, false, false, null, _validationCertificate, spaMode, _spa?.Name, _spa?.Key, _overrideSrcIp, null, null, out var lastError);
            // A zero handle means the connection failed, and the shim's error code becomes the
            // exception that is thrown.
            if (_czHandle == 0)
            {
                Debug.Log.Info($"{DebugInformation()} : Connection failed. {lastError.ToLogString()}");
                throw lastError.VpnErrorCode.ToException();
            }

            Debug.Log.Debug($"{DebugInformation()} : Connect: Connected {_debugName}");
            // Recorded for LogErrorMaybe, which raises the log level of failures that happen soon
            // after connecting.
            _connectionTime = DateTime.Now;
        }

        /// <inheritdoc/>
        public void Send(byte[] data)
        {
            if (_czHandle == 0)
            {
                Debug.Log.Debug($"{DebugInformation()} : Send: Tried to send on a closed socket");
                throw new Ssl.Exceptions.SslConnectException("Socket is not connected.");
            }

            if (Debug.Log.IsDumpEnabled)
            {
                var payload = BufferAsString(data);
                Debug.Log.Dump($"{DebugInformation()} : Send: octetCount {data.Length}, data: '{payload}'");
            }
            var bytesWritten = SslWrapper.shim_write(_czHandle, data, data.Length, _timeout);

            // The caller's array is zeroed whether or not the write succeeded, so it cannot be
            // resent afterwards.
            Array.Clear(data, 0, data.Length);

            // A partial write counts as a broken connection: the handle is closed, and later calls
            // fail with "Socket is not connected".
            if (bytesWritten != data.Length)
            {
                SslWrapper.shim_get_last_error(_czHandle, out var lastError);
                LogErrorMaybe($"{DebugInformation()}: Send failed. Bytes written '{bytesWritten}' is not equal to '{data.Length}'. {lastError.ToLogString()}");
                Dispose();
                throw new Ssl.Exceptions.SslConnectException(Client.Resources.I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }

        /// <inheritdoc/>
        public Task SendAsync(byte[] data)
        {
            throw new NotImplementedException();
        }

        private static bool IsPrintableString(string str)
        {
            foreach (var c in str)
            {
                // Newlines and carriage returns are allowed; any other control character makes the
                // text count as binary.
                if (char.IsControl(c) && c is not '\n' and not '\r')
                    return false;
            }
            return true;
        }

        private static string BufferAsString(byte[] receivedBuffer)
        {
            // Used only for dump logging: text that decodes to printable UTF-8 is logged as is,
            // and anything else as Base64.
            var payload = System.Text.Encoding.UTF8.GetString(receivedBuffer, 0, receivedBuffer.Length);
            if (IsPrintableString(payload))
                return payload;
            return Convert.ToBase64String(receivedBuffer);
        }

        /// <inheritdoc/>
        public byte[] Read(int extraTimeout = 0)
        {
            if (_czHandle == 0)
            {
                Debug.Log.Debug($"{DebugInformation()} : Read: Tried to read on a closed socket.");
                throw new Ssl.Exceptions.SslConnectException("Socket is not connected.");
            }

            // A single call returns at most 16384 bytes.
            var buffer = new byte[16384];
            var bytes = SslWrapper.shim_read(_czHandle, buffer, buffer.Length, _timeout + extraTimeout);

            if (bytes > 0)
            {
                byte[] receivedBuffer = new byte[bytes];
                Array.Copy(buffer, receivedBuffer, bytes);
                Array.Clear(buffer, 0, buffer.Length);
                if (Debug.Log.IsDumpEnabled)
                {
                    var payload = BufferAsString(receivedBuffer);
                    Debug.Log.Dump($"{DebugInformation()} : Read: octetCount {bytes}, data: '{payload}'");
                }
                return receivedBuffer;
            }
            // Zero and negative counts both count as failure, and the handle is closed before
            // throwing.
            SslWrapper.shim_get_last_error(_czHandle, out var lastError);
            LogErrorMaybe($"{DebugInformation()}: Read failed: '{lastError.ToLogString()}'");
            Dispose();
            throw new Ssl.Exceptions.SslConnectException(Client.Resources.I18NHelper.Localize("Exception.ConnectionFail"));
        }

        /// <inheritdoc/>
        public Task<byte[]> ReadAsync()
        {
            throw new NotImplementedException();
        }

        private string DebugInformation()
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;
            return $"{_debugName} {PrintAddress()} H{_czHandle} [[{threadId}]]";
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // The lock and the reset to 0 let Dispose run more than once. A Send or Read failing
            // while another thread disposes therefore cannot release the handle twice.
            lock (_disposeLock)
            {
                if (_czHandle != 0)
                {
                    Debug.Log.Debug($"{DebugInformation()} : Dispose {_debugName}");
                    SslWrapper.shim_disconnect(_czHandle);
                    _czHandle = 0;
                }
            }
        }

        private string PrintAddress()
        {
            var outbuf = string.Empty;
            if (_url != null)
            {
                outbuf += " (" + _url.Host + ":" + _url.Port + ")";
            }
            return outbuf;
        }

        private void LogErrorMaybe(string error)
        {
            if (_connectionTime < DateTime.Now.Subtract(new TimeSpan(0, 0, 0, 10)))
            {
                // After 10s we log the real error into debug 
                Debug.Log.Debug(error);
                return;
            }

            // If the error occurs within the first 10s, err message is logged into Info, otherwise just debug.
            Debug.Log.Info(error);
        }
    }
}
