using System;
using System.Runtime.InteropServices;
using Shared.Vpn;

namespace Shared.Ssl
{
    // ReSharper disable once InconsistentNaming
    public static class SslWrapper
    {
        /// <summary>
        /// Resolved by the runtime's native library probing, so the file name is platform specific.
        /// </summary>
        private const string DLLNAME = "shim";

        public enum ShimLogLevel
        {
            NoLog = -1,             // Suppress all loggings including important ones.
            Level1 = 1,             // Log basic and warnings
            Level2 = 2,             // Log details
        };

        public enum ShimMumResult
        {
            OK = 0,
            NO_SYSTEM_DIR = -1,     // can't find system directory
            NO_DLL = -2,            // can't find WinpkFilter.dll
            BAD_DLL = -3,           // bad WinpkFilter.dll
            FILTER_INIT = -4,       // WinpkFilter-specific failure
            UNKNOWN = -99
        };

        /// <summary>
        /// These delegates are called from native code; the managed instance passed in must be kept
        /// alive while the native side holds it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate long NetworkHandleCallback();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void LogCallback(string output);
        
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ProtectSocketCallback(int fd);
        
        /// <summary>
        /// Field order and types must match the native struct layout, as it is passed by reference
        /// to shim_connect.
        /// </summary>
        public struct ConnectArgs
        {
            public string id;
            public string hostname;
            public string ip;
            public int port;
            public int timeout;
            public bool tunnel;
            public bool dtls;
            public bool quic;
            public bool no_crl;
            public string p12;
            public string ca;
            public string realip;
            public string clientVersion;
            public string connectionBrokers;
        }

        /// <summary>
        /// Passed by reference alongside ConnectArgs; null name and key are sent when SPA is
        /// unused.
        /// </summary>
        public struct SpaArgs
        {
            public string mode;
            public string name;
            public string key;
        }

        /// <summary>
        /// Returns a handle; zero means failure with details in vpnDriverError.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "shim_connect")]
        public static extern UInt32 shim_connect_native(ref ConnectArgs args, ref SpaArgs spa, out VpnDriverError vpnDriverError);

        // void disconnect(int b);
        [DllImport(DLLNAME)]
        public static extern void shim_disconnect(UInt32 b);

        [DllImport(DLLNAME)]
        public static extern void shim_get_last_error(UInt32 b, out VpnDriverError error);

        [DllImport(DLLNAME, EntryPoint = "shim_get_nat_mode")]
        private static extern IntPtr shim_get_nat_mode_native(UInt32 b);

        // int shim_fd_read(int fd, char* buf, int len, int timeout);
        [DllImport(DLLNAME)]
        public static extern int shim_fd_read(int fd, byte[] buf, int len, int timeout);

        // int shim_read(int b, char* buf, int len, int timeout);
        [DllImport(DLLNAME)]
        public static extern int shim_read(UInt32 b, byte[] buf, int len, int timeout);

        // int shim_write(int b, const char* buf, int len, int timeout);
        [DllImport(DLLNAME)]
        public static extern int shim_write(UInt32 b, byte[] buf, int len, int timeout);

        // const char* pkcs12_create(const char *clientCertificate, const char *clientPrivateKey);
        [DllImport(DLLNAME)]
        public static extern string shim_pkcs12_create(string clientCertificate, string clientPrivateKey);

        // const char* shim_rsa_keygen(int keySize)
        [DllImport(DLLNAME)]
        public static extern string shim_rsa_keygen(int keySize);

        // void shim_set_log_callback(SHIM_LOG_CALLBACK callback, SHIM_LOG_LEVEL level);
        [DllImport(DLLNAME)]
        public static extern void shim_set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallback callbackPointer, ShimLogLevel logLevel);

        [DllImport(DLLNAME)]
        public static extern void shim_set_protect_callback([MarshalAs(UnmanagedType.FunctionPtr)] ProtectSocketCallback callbackPointer);

        // void shim_set_network_handle_callback(SHIM_NETWORK_HANDLE_CALLBACK callback)
        [DllImport(DLLNAME)]
        public static extern void shim_set_network_handle_callback([MarshalAs(UnmanagedType.FunctionPtr)] NetworkHandleCallback callbackPointer);

        // const char *shim_get_ssl_version();
        [DllImport(DLLNAME, EntryPoint = "shim_get_ssl_version")]
        private static extern IntPtr shim_get_ssl_version_native();

        public static string shim_get_ssl_version()
        {
            var ptr = shim_get_ssl_version_native();
            return ptr != IntPtr.Zero
                ? Marshal.PtrToStringAnsi(ptr)
                : null;
        }

        // int shim_read_packet(int b, char* buf, int len, int timeout);
        [DllImport(DLLNAME)]
        public static extern int shim_read_packet(UInt32 b, byte[] buf, int len, int timeout);

        // int shim_unpack(unsigned char compressionAlgorithm, char* inbuf, int inpos, int inlen, char* outbuf, int outlen);
        [DllImport(DLLNAME)]
        public static extern int shim_unpack(byte compressionAlgorithm, byte[] inbuf, int inpos, int inlen, byte[] outbuf, int outlen);

        // int shim_pack(unsigned char compressionAlgorithm, char* inbuf, int inlen, char* outbuf, int outpos, int outlen);
        [DllImport(DLLNAME)]
        public static extern int shim_pack(byte compressionAlgorithm, byte[] inbuf, int inlen, byte[] outbuf, int outpos, int outlen);

        // void shim_log_device(char* msg);
        [DllImport(DLLNAME)]
        public static extern void shim_log_device(string msg);

        /// <summary>
        /// Returns OK on success; negative values name the failure kind.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern ShimMumResult shim_mum_enable();

        // int shim_mum_add_mapping(const char* ip);
        [DllImport(DLLNAME)]
        public static extern int shim_mum_add_mapping(string ip);

        // int shim_mum_remove_mapping();
        [DllImport(DLLNAME)]
        public static extern int shim_mum_remove_mapping();

        /// <summary>
        /// The returned context must be released with shim_dns_rewrite_destroy.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern IntPtr shim_dns_rewrite_create(string dns_servers, string search_domains);

        // void dns_rewrite_request(dns_rewrite_ctx *ctx, char *pkt, int pktlen);
        [DllImport(DLLNAME)]
        public static extern void shim_dns_rewrite_request(IntPtr ctx, byte[] pkt, int pktlen);

        // void dns_rewrite_reply(dns_rewrite_ctx *ctx, char *pkt, int pktlen);
        [DllImport(DLLNAME)]
        public static extern void shim_dns_rewrite_reply(IntPtr ctx, byte[] pkt, int pktlen);

        // void dns_rewrite_destroy(dns_rewrite_ctx *ctx);
        [DllImport(DLLNAME)]
        public static extern void shim_dns_rewrite_destroy(IntPtr ctx);

        /// <summary>
        /// Managed entry point that packs the flat arguments into the native structs.
        /// </summary>
        public static UInt32 shim_connect(string id, string hostname, string ip, int port, int timeout, bool tunnel, bool dtls, bool quic, string clientP12, string caCertificate, string spaMode, string spaName, string spaKey, string overrideSrcIp, string clientVersion, string connectionBrokers, out VpnDriverError vpnDriverError)
        {
            // A null client P12 is sent as an empty string, while other strings may go as null;
            // no_crl is always false.
            var args = new ConnectArgs
            {
                id = id,
                hostname = hostname,
                ip = ip,
                port = port,
                timeout = timeout,
                tunnel = tunnel,
                dtls = dtls,
                quic = quic,
                no_crl = false,
                p12 = clientP12 ?? string.Empty,
                ca = caCertificate,
                realip = overrideSrcIp,
                clientVersion = clientVersion,
                connectionBrokers = connectionBrokers,
            };
            var spa = new SpaArgs { mode = spaMode, name = spaName, key = spaKey };
            return shim_connect_native(ref args, ref spa, out vpnDriverError);
        }

        /// <summary>
        /// A null native pointer maps to null rather than an empty string.
        /// </summary>
        public static string shim_get_nat_mode(UInt32 b)
        {
            var ptr = shim_get_nat_mode_native(b);
            return ptr != IntPtr.Zero
                ? Marshal.PtrToStringAnsi(ptr)
                : null;
        }
    }
}
