/*
 * Models the operating system's proxy settings: a PAC file URL with its enabled flag, an
 * auto-detect flag, one server and port entry for each of HTTP, HTTPS, FTP and SOCKS, an override
 * string and an Enforce flag. ProxyProperties holds one protocol's entry and compares by value.
 * OsProxyConfig starts with empty strings and all four protocols disabled.
 * GetProxyAutoConfigScriptAsync turns these settings into PAC script text, either by downloading
 * the configured PAC file or by generating a FindProxyForURL function from the enabled protocol
 * entries. One static HttpClient, shared by all instances, does the download. Equality and hashing
 * cover every stored setting except Enforce.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace Shared.Proxy
{
    public class ProxyProperties
    {
        /// <summary>
        /// The defaults give an empty, disabled entry, the same values OsProxyConfig's constructor
        /// sets through initializers.
        /// </summary>
        public ProxyProperties(string server = "", string port = "", bool enabled = false)
        {
            IsEnabled = enabled;
            Server = server;
            Port = port;
        }

        public bool IsEnabled { get; init; }
        public string Server { get; init; }
        public string Port { get; init; }



        /// <summary>
        /// A null argument, or an object that is not a ProxyProperties, compares unequal; anything
        /// else goes to the typed overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ProxyProperties p = obj as ProxyProperties;

            if ((object)p == null)
            {
                return false;
            }

            return Equals(p);
        }


        /// <summary>
        /// Value equality on the enabled flag, server and port, with ordinal string comparison.
        /// Instances of different runtime types never match, even when their fields are equal.
        /// Server and Port are expected to be non-null, because Equals is called on them directly.
        /// </summary>
        public bool Equals(ProxyProperties p)
        {
            if ((object)p == null)
            {
                return false;
            }

            if (ReferenceEquals(this, p))
            {
                return true;
            }

            if (GetType() != p.GetType())
            {
                return false;
            }

            return IsEnabled.Equals(p.IsEnabled) && Server.Equals(p.Server) && Port.Equals(p.Port);
        }


        /// <summary>
        /// Adding the field hashes keeps equal instances hashing alike. Because addition ignores
        /// order, the same two strings swapped between Server and Port give the same sum.
        /// </summary>
        public override int GetHashCode()
        {
            return Server.GetHashCode() + Port.GetHashCode() + IsEnabled.GetHashCode();
        }


        /// <summary>
        /// The casts to object keep the null checks from calling this operator again. Two nulls are
        /// equal, and a null left side with a non-null right side is unequal; a null right side is
        /// handled by Equals.
        /// </summary>
        public static bool operator ==(ProxyProperties a, ProxyProperties b)
        {
            if ((object)a == null)
            {
                if ((object)b == null)
                {
                    return true;
                }
                return false;
            }

            return a.Equals(b);
        }


        public static bool operator !=(ProxyProperties a, ProxyProperties b)
        {
            return !(a == b);
        }
    }



    public class OsProxyConfig
    {
        #region Members
        
        private string _proxyAutoConfigUrl;         // URL of the PAC file
        private bool _proxyAutoConfigEnabled;       // Status whether PAC address is enabled
        /// <summary>
        /// Stored, compared and hashed, but GetProxyAutoConfigScriptAsync does not read it.
        /// </summary>
        private bool _proxyAutoDetectSettingsEnabled;
        private ProxyProperties _httpProxy;         // Http Proxy Configuration
        private ProxyProperties _httpsProxy;        // Https Proxy Configuration
        private ProxyProperties _ftpProxy;          // Ftp Proxy Configuration
        private ProxyProperties _socksProxy;        // Socket Proxy Configuration
        private string _proxyOverride;              // Override configuration
        /// <summary>
        /// Created once in the static constructor and shared by every instance for PAC downloads.
        /// </summary>
        private static readonly HttpClient HttpClientInstance;
        #endregion

        #region Properties
        public string AutoConfigUrl { get => _proxyAutoConfigUrl; set => _proxyAutoConfigUrl = value; }
        public string ProxyOverride { get => _proxyOverride; set => _proxyOverride = value; }
        public bool IsAutoConfigUrlEnabled { get => _proxyAutoConfigEnabled; set => _proxyAutoConfigEnabled = value; }
        public bool IsAutoDetectSettingsEnabled { get => _proxyAutoDetectSettingsEnabled; set => _proxyAutoDetectSettingsEnabled = value; }
        public ProxyProperties HttpProxy { get => _httpProxy; set => _httpProxy = value; }
        public ProxyProperties HttpsProxy { get => _httpsProxy; set => _httpsProxy = value; }
        public ProxyProperties FtpProxy { get => _ftpProxy; set => _ftpProxy = value; }
        public ProxyProperties SocksProxy { get => _socksProxy; set => _socksProxy = value; }
        /// <summary>
        /// Not included in Equals or GetHashCode, so two configs that differ only in Enforce
        /// compare equal.
        /// </summary>
        public bool Enforce { get; set; }

        /// <summary>
        /// Counts the enabled protocol entries, from 0 to 4; for example, HTTP and SOCKS enabled
        /// gives 2. It relies on all four entries being non-null, as the constructor sets them.
        /// </summary>
        public int TotalProxies
        {
            get
            {
                return (_httpProxy.IsEnabled ? 1 : 0) + (_httpsProxy.IsEnabled ? 1 : 0) + (_ftpProxy.IsEnabled ? 1 : 0) + (_socksProxy.IsEnabled ? 1 : 0);
            }
        }
        #endregion


        static OsProxyConfig()
        {
            // Redirects are followed up to three times. The true argument makes disposing the
            // client also dispose the handler.
            HttpClientInstance = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 3 }, true)
            {
                // Each request fails after two seconds; the download in
                // GetProxyAutoConfigScriptAsync catches that failure and returns an empty string.
                Timeout = TimeSpan.FromMilliseconds(2000)
            };
        }


        /// <summary>
        /// Strings start empty rather than null, because Equals and GetHashCode call methods on
        /// them directly.
        /// </summary>
        public OsProxyConfig()
        {
            _proxyAutoConfigUrl = string.Empty;
            _proxyAutoConfigEnabled = false;
            _proxyAutoDetectSettingsEnabled = false;

            _proxyOverride = "";

            _httpProxy = new ProxyProperties() { Server = "", Port = "", IsEnabled = false };
            _httpsProxy = new ProxyProperties() { Server = "", Port = "", IsEnabled = false };
            _ftpProxy = new ProxyProperties() { Server = "", Port = "", IsEnabled = false };
            _socksProxy = new ProxyProperties() { Server = "", Port = "", IsEnabled = false };
        }


        #region Methods

        /// <summary>
        /// Returns PAC script text, or an empty string when there is nothing to use. The two
        /// branches exclude each other: a set and enabled PAC URL always takes the download path,
        /// even when protocol proxies are enabled.
        /// </summary>
        public virtual async Task<string> GetProxyAutoConfigScriptAsync()
        {
            var script = string.Empty;

            Debug.Log.Info($"Existing proxy settings. PacUrl: {_proxyAutoConfigUrl} PacEnabled: {_proxyAutoConfigEnabled} Total Proxies: {TotalProxies}");

            // Downloaded content is accepted only if it contains "FindProxyForURL(". Any failure,
            // such as a timeout, a redirect limit or an HTTP error, is logged and leaves the
            // result empty.
            if (_proxyAutoConfigUrl != string.Empty && _proxyAutoConfigEnabled)
            {
                try
                {
                    using (var stream = await HttpClientInstance.GetStreamAsync(_proxyAutoConfigUrl).ConfigureAwait(false))
                    using (var sr = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        var existingScript = await sr.ReadToEndAsync().ConfigureAwait(false);

                        if (existingScript.Contains("FindProxyForURL("))
                        {
                            script = existingScript;
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.Log.Warn($"Couldn't get the current PAC script content - {e.Message}");
                }
            }
            // A lone HTTP proxy gets no script; ProxyVpnDevice sets it as the default proxy.
            else if (TotalProxies > 1 || (TotalProxies == 1 && !_httpProxy.IsEnabled))
            {
                // Examples: HTTPS alone gives TotalProxies 1 with HTTP disabled, so a script is
                // generated. HTTP alone gives no script. HTTP plus FTP gives 2, so a script is
                // generated.
                script += "function FindProxyForURL(url, host) {\n";

                // Each enabled protocol adds a scheme test that returns "PROXY server:port". The
                // tests are emitted in the order http, https, ftp.
                if (_httpProxy.IsEnabled)
                {
                    script += $"\n\tif(url.startsWith('http:'))" +
                    "{" + $"\n\treturn \"PROXY {_httpProxy.Server}:{_httpProxy.Port}\";" + "\n}";
                }

                if (_httpsProxy.IsEnabled)
                {
                    script += $"\n\tif(url.startsWith('https:'))" +
                    "{" + $"\n\treturn \"PROXY {_httpsProxy.Server}:{_httpsProxy.Port}\";" + "\n}";
                }

                if (_ftpProxy.IsEnabled)
                {
                    script += $"\n\tif(url.startsWith('ftp:'))" +
                    "{" + $"\n\treturn \"PROXY {_ftpProxy.Server}:{_ftpProxy.Port}\";" + "\n}";
                }

                // The SOCKS return is unconditional and comes last, so it catches every URL that
                // no earlier scheme test matched. For example, with HTTPS and SOCKS enabled, https
                // URLs use the HTTPS proxy and all other URLs use SOCKS.
                if (_socksProxy.IsEnabled)
                {
                    script += $"\n\treturn \"SOCKS {_socksProxy.Server}:{_socksProxy.Port}\";\n";
                }

                script += "\n}\n";
            }

            // The script is logged only when one was produced, whether downloaded or generated.
            if (script != string.Empty)
            {
                Debug.Log.Debug($"PAC script to use as 2nd option: {script}");
            }

            return script;
        }
        #endregion


        /// <summary>
        /// Non-OsProxyConfig arguments and null compare unequal; otherwise the typed overload
        /// decides.
        /// </summary>
        public override bool Equals(object obj)
        {
            OsProxyConfig p = obj as OsProxyConfig;
            if ((object)p == null)
            {
                return false;
            }

            return Equals(p);
        }


        /// <summary>
        /// Compares auto-detect, the PAC flag and URL, all four protocol entries and the override
        /// string. Runtime types must also match. The URL, the override and the protocol entries
        /// must be non-null on this instance.
        /// </summary>
        public bool Equals(OsProxyConfig p)
        {
            if ((object)p == null)
            {
                return false;
            }

            if (ReferenceEquals(this, p))
            {
                return true;
            }

            if (GetType() != p.GetType())
            {
                return false;
            }

            return _proxyAutoDetectSettingsEnabled.Equals(p._proxyAutoDetectSettingsEnabled) && 
                _proxyAutoConfigEnabled.Equals(p._proxyAutoConfigEnabled) && 
                _proxyAutoConfigUrl.Equals(p._proxyAutoConfigUrl) && 
                HttpProxy.Equals(p.HttpProxy) && 
                HttpsProxy.Equals(p.HttpsProxy) && 
                FtpProxy.Equals(p.FtpProxy) && 
                SocksProxy.Equals(p.SocksProxy) && 
                _proxyOverride.Equals(p._proxyOverride);
        }


        /// <summary>
        /// Sums the hashes of the same fields that Equals compares, so equal configs hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return _proxyAutoDetectSettingsEnabled.GetHashCode() + 
                _proxyAutoConfigEnabled.GetHashCode() + 
                _proxyAutoConfigUrl.GetHashCode() + 
                HttpProxy.GetHashCode() + 
                HttpsProxy.GetHashCode() + 
                FtpProxy.GetHashCode() + 
                SocksProxy.GetHashCode() + 
                _proxyOverride.GetHashCode();
        }


        /// <summary>
        /// Same null handling as ProxyProperties: two nulls are equal, and a null left side is
        /// unequal to anything else.
        /// </summary>
        public static bool operator ==(OsProxyConfig a, OsProxyConfig b)
        {
            if ((object)a == null)
            {
                if ((object)b == null)
                {
                    return true;
                }
                return false;
            }

            return a.Equals(b);
        }


        public static bool operator !=(OsProxyConfig a, OsProxyConfig b)
        {
            return !(a == b);
        }
    }
}
