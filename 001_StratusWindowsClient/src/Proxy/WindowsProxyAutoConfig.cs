/*
 * Reads and writes the current user's WinINet proxy settings in the registry and converts them to
 * and from OsProxyConfig. SetOsProxyConfig builds a ProxyServer string and writes AutoConfigURL,
 * the flag byte of DefaultConnectionSettings, ProxyEnable, ProxyServer and ProxyOverride. It then
 * notifies WinINet so the change takes effect. GetOsProxyConfig parses the same values back.
 * SaveCurrentInternetConfiguration keeps a snapshot in AppDomain data, which an unhandled
 * exception restores. Both directions catch exceptions and only log them.
 */
using System;
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.Proxy;
using Microsoft.Win32;

namespace Stratus.WindowsClient.Proxy
{
    public class WindowsProxyAutoConfig : IProxyAutoConfig
    {
        /// <summary>
        /// WinINet option codes passed to InternetSetOption at the end of SetOsProxyConfig:
        /// settings-changed first, then refresh.
        /// </summary>
        public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        public const int INTERNET_OPTION_REFRESH = 37;

        /// <summary>
        /// Refreshes the Windows OS proxy configuration
        /// </summary>
        [DllImport("wininet.dll")]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Writes config into the current user's Internet Settings; a null config changes nothing.
        /// Any failure, including missing keys, is caught and logged. Callers get no error, and
        /// some values may already have been written.
        /// </summary>
        public void SetOsProxyConfig(OsProxyConfig config)
        {
            if (config is null) return;
            try
            {
                // Setting AutoDetect check in Internet Explorer --> Internet Options -> Connection -> LAN Settings -> Automatically detect settings check box.

                // Byte 8: Bit 3: Automatically detect settings = 1. Clear = 0.
                // Byte 8: Bit 2: Use your automatic configuration script = 1. Clear = 0.
                // Byte 8: Bit 1: Use a proxy server = 1. Clear = 0.
                string proxyServer = "";
                // With exactly one proxy that is the HTTP one, the string is plain server:port,
                // e.g. proxy:8080. Otherwise each proxy with a server adds a type=server:port;
                // entry, so HTTP h:80 and HTTPS s:443 give http=h:80;https=s:443;. A single proxy
                // that is not HTTP takes this second form.
                if (config.TotalProxies == 1 && !String.IsNullOrEmpty(config.HttpProxy.Server))
                {
                    proxyServer = config.HttpProxy.Server + ':' + config.HttpProxy.Port;
                }
                else if (config.TotalProxies > 0)
                {
                    if (!String.IsNullOrEmpty(config.HttpProxy.Server))
                    {
                        proxyServer +=  "http=" + config.HttpProxy.Server + ':' + config.HttpProxy.Port + ';';
                    }

                    if (!String.IsNullOrEmpty(config.HttpsProxy.Server))
                    {
                        proxyServer += "https=" + config.HttpsProxy.Server + ':' + config.HttpsProxy.Port + ';';
                    }

                    if (!String.IsNullOrEmpty(config.FtpProxy.Server))
                    {
                        proxyServer += "ftp=" + config.FtpProxy.Server + ':' + config.FtpProxy.Port + ';';
                    }

                    if (!String.IsNullOrEmpty(config.SocksProxy.Server))
                    {
                        proxyServer += "socks=" + config.SocksProxy.Server + ':' + config.SocksProxy.Port + ';';
                    }
                }
                
                // Both keys are opened writable. A null result leads to the exception below, which
                // the catch turns into a log line.
                RegistryKey proxyKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                RegistryKey proxyKeyConnections = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", true);
                bool useProxyEnabled = false;
                if (proxyKey is null || proxyKeyConnections is null)
                    throw new Exception("The current user doesn't have enough permissions to change proxy settings.");
                // Set AutoConfigUrl or clean if it is not enabled
                
                Log.Info("Set AutoConfigURL: " + config.AutoConfigUrl);
                // An empty URL removes AutoConfigURL only if it is present, since DeleteValue
                // throws on a missing value.
                if (string.IsNullOrEmpty(config.AutoConfigUrl))
                {
                    if (proxyKey.GetValue(@"AutoConfigURL") != null)
                    {
                        Log.Info("Deleting AutoConfigURL");
                        proxyKey.DeleteValue("AutoConfigURL");
                    }
                }
                else
                {
                    proxyKey.SetValue("AutoConfigURL", config.AutoConfigUrl, RegistryValueKind.String);
                    // make AutoConfigUrl valid immediately
                    proxyKey.SetValue("EnableAutoProxyResultCache", 5, RegistryValueKind.DWord);
                    proxyKey.SetValue("BadProxyExpiresTime", 5, RegistryValueKind.DWord);
                }

                // Set DefaultConnectionSettings true/false in SubKey Connections based on AutoConfigUrlEnabled and AutoDetectSettingsEnabled
                if (proxyKeyConnections is not null)
                {
                    // Byte 8 holds the connection flags. Arrays of 8 bytes or fewer are written
                    // back unchanged, and a missing value stays missing.
                    byte[] defaultConnectionSettings = (byte[])proxyKeyConnections.GetValue("DefaultConnectionSettings");
                    if (defaultConnectionSettings?.Length > 8)
                    {
                        // The current use-proxy bit is read before any change, to be combined with
                        // ProxyEnable below.
                        useProxyEnabled = (defaultConnectionSettings[8] & USE_PROXY_ENABLED_MASK) != 0;
                        if (config.IsAutoConfigUrlEnabled)
                        {
                            // Example: flag byte 0x03 with PAC enabled and auto-detect disabled
                            // becomes 0x03 | 0x04 = 0x07, and 0x07 & ~0x08 stays 0x07.
                            defaultConnectionSettings[8] |= PAC_URL_ENABLED_MASK;
                        }
                        else
                        {
                            defaultConnectionSettings[8] &= ((byte)~PAC_URL_ENABLED_MASK);
                        }
                        if (config.IsAutoDetectSettingsEnabled)
                        {
                            defaultConnectionSettings[8] |= AUTO_DETECT_SETTINGS_ENABLED_MASK;
                        }
                        else
                        {
                            defaultConnectionSettings[8] &= ((byte)~AUTO_DETECT_SETTINGS_ENABLED_MASK);
                        }
                    }

                    if (defaultConnectionSettings is null)
                    {
                        Log.Warn("Default connection settings is null. Cannot set connection settings key.");
                    }
                    else
                    {
                        proxyKeyConnections.SetValue("DefaultConnectionSettings", defaultConnectionSettings, RegistryValueKind.Binary);
                    }
                }

                // Set ProxyEnable based on http proxy enabled
                bool proxyEnabled = false;
                // proxyEnabled counts as on when either ProxyEnable or the saved use-proxy bit is
                // set. It stays false when ProxyEnable is absent, whatever the bit says.
                if (proxyKey.GetValue("ProxyEnable") is not null)
                {
                    proxyEnabled = Convert.ToBoolean(proxyKey.GetValue("ProxyEnable")) | useProxyEnabled;
                }

                // Nothing is rewritten when the current state already matches
                // config.HttpProxy.IsEnabled. ProxyEnable is stored as a DWord from the bool.
                if (proxyEnabled != config.HttpProxy.IsEnabled)
                {
                    proxyKey.SetValue("ProxyEnable", config.HttpProxy.IsEnabled, RegistryValueKind.DWord);
                    if (proxyKeyConnections is not null)
                    {
                        // The value is read again so this write keeps the PAC and auto-detect bits
                        // saved just above.
                        byte[] defaultConnectionSettings = (byte[])proxyKeyConnections.GetValue("DefaultConnectionSettings");
                        if (defaultConnectionSettings?.Length > 12) // It's required at least 13 bytes 
                        {
                            if (config.HttpProxy.IsEnabled)
                            {
                                defaultConnectionSettings[8] |= USE_PROXY_ENABLED_MASK;
                            }
                            else
                            {
                                defaultConnectionSettings[8] &= ((byte)~USE_PROXY_ENABLED_MASK);
                                // Disabling clears the use-proxy bit and also zeroes byte 12;
                                // enabling only sets the bit.
                                defaultConnectionSettings[12] = 0;
                            }    
                        }

                        if (defaultConnectionSettings is null)
                        {
                            Log.Warn("Default connection settings is null; cannot set connection settings key.");
                        }
                        else
                        {
                            proxyKeyConnections.SetValue("DefaultConnectionSettings", defaultConnectionSettings, RegistryValueKind.Binary);
                        }
                    }
                }

                // Set/clean/cache ProxyServer
                if (config.HttpProxy.IsEnabled)
                {
                    // ProxyServer and ProxyOverride are updated only while the HTTP proxy is
                    // enabled. When it is disabled, their stored values are left as they are.
                    Log.Info("Set ProxyServer: " + proxyServer);
                    if (string.IsNullOrEmpty(proxyServer)) // Cleaning if there isn't socks, http, nor https proxies
                    {
                        if (proxyKey.GetValue("ProxyServer") is not null)
                        {
                            Log.Info("Deleting ProxyServer");
                            proxyKey.DeleteValue("ProxyServer");
                        }
                    }
                    else
                    {
                        proxyKey.SetValue("ProxyServer", proxyServer);
                        // make ProxyServer valid immediately
                        proxyKey.SetValue("BadProxyExpiresTime", 5, RegistryValueKind.DWord);
                    }

                    // Set/clean ProxyOverride
                    Log.Info("Set ProxyOverride: " + config.ProxyOverride);
                    if (string.IsNullOrEmpty(config.ProxyOverride))
                    {
                        if (proxyKey.GetValue("ProxyOverride") is not null)
                        {
                            Log.Info("Deleting ProxyOverride");
                            proxyKey.DeleteValue("ProxyOverride");
                        }
                    }
                    else
                    {
                        proxyKey.SetValue("ProxyOverride", config.ProxyOverride);
                    }
                }

                // Both calls pass a null handle to tell WinINet globally that the registry
                // settings changed and should be reloaded. Their return values are not checked.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch (Exception ex)
            {
                Log.Error("The proxy settings couldn't be updated. " + ex.Message);
            }
        }

        /// <summary>
        /// Builds an OsProxyConfig from the current user's registry, opening both keys read-only.
        /// On any failure, the error is logged and a fresh OsProxyConfig is returned instead.
        /// </summary>
        public OsProxyConfig GetOsProxyConfig()
        {
            try
            {
                RegistryKey proxyKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                RegistryKey proxyKeyConnections = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections");
                if (proxyKey is null || proxyKeyConnections is null)
                {
                    throw new Exception("The current user doesn't have enough permissions to query proxy settings.");
                }

                // GetValue with a default returns "" for a missing value, so these casts fail only
                // when a value has another type.
                string autoConfigUrl = (string)proxyKey.GetValue("AutoConfigURL", "");
                string proxyOverride = (string)proxyKey.GetValue("ProxyOverride", "");
                byte[] defaultConnectionSettings = (byte[])proxyKeyConnections.GetValue("DefaultConnectionSettings", null);
                bool proxyEnabled = false;
                if (proxyKey.GetValue("ProxyEnable") is not null)
                {
                    proxyEnabled = Convert.ToBoolean(proxyKey.GetValue("ProxyEnable"));
                }

                string proxyServer = (string)proxyKey.GetValue("ProxyServer", "");

                OsProxyConfig config = new OsProxyConfig() { AutoConfigUrl = autoConfigUrl };
                Log.Info($"Current Windows Proxy Settings: AutoConfigUrl: {autoConfigUrl} - ProxyEnable: {proxyEnabled} - ProxyServer: {proxyServer} - ProxyOverride: {proxyOverride}");
                // Proxies are parsed only when ProxyEnable is set and ProxyServer is non-empty,
                // and only then is ProxyOverride copied.
                if (proxyEnabled && !string.IsNullOrEmpty(proxyServer))
                {
                    var proxies = proxyServer.Split(';');
                    // More than one ;-separated entry means the typed form: http=h:80;https=s:443
                    // yields HttpProxy h/80 and HttpsProxy s/443. An entry without exactly one =
                    // is logged and skipped.
                    if (proxies.Length > 1) // Format explained in https://msdn.microsoft.com/en-us/library/aa383996(v=vs.85).aspx
                    {
                        foreach (string srv in proxies)
                        {
                            var proxySrv = srv.Split('=');
                            if (proxySrv.Length == 2)
                            {
                                string type = proxySrv[0];     // Supported Type: http, https, ftp, and socks
                                string srvPort = proxySrv[1];

                                // Splitting at the last colon keeps colons inside the host part,
                                // e.g. [::1]:80 gives server [::1] and port 80.
                                int lastDotOfPort = srvPort.LastIndexOf(':');
                                if (lastDotOfPort != -1)
                                {
                                    string server = srvPort.Substring(0, lastDotOfPort);
                                    string port = srvPort.Substring(lastDotOfPort + 1);
                                    switch (type)
                                    {
                                        case "http":
                                            // Each parsed proxy is marked enabled, since parsing
                                            // happens only when ProxyEnable is set.
                                            config.HttpProxy = new ProxyProperties(server, port, proxyEnabled);
                                            break;
                                        case "https":
                                            config.HttpsProxy = new ProxyProperties(server, port, proxyEnabled);
                                            break;
                                        case "ftp":
                                            config.FtpProxy = new ProxyProperties(server, port, proxyEnabled);
                                            break;
                                        case "socks":
                                            config.SocksProxy = new ProxyProperties(server, port, proxyEnabled);
                                            break;
                                        default:
                                            Log.Warn("Invalid proxy type (" + type + ") found in proxy configuration.");
                                            break;
                                    }
                                }
                                else
                                {
                                    Log.Warn($"Invalid current {type} Proxy configuration: {srvPort}. No port specified");
                                }
                            }
                            else
                            {
                                Log.Warn("Invalid proxy configuration. " + srv);
                            }
                        }
                    }
                    else
                    {
                        // A single entry is read as the untyped form and fills HttpProxy when it
                        // has a colon, e.g. proxy:8080 gives server proxy and port 8080.
                        var srvPort = proxies[0];

                        int lastDotOfPort = srvPort.LastIndexOf(':');
                        if (lastDotOfPort != -1)
                        {
                            var server = srvPort.Substring(0, lastDotOfPort);
                            var port = srvPort.Substring(lastDotOfPort + 1);
                            config.HttpProxy = new ProxyProperties(server, port, proxyEnabled);
                        }
                        else
                        {
                            Log.Warn("Invalid current Proxy configuration: " + srvPort + ". No port specified");
                        }
                    }

                    config.ProxyOverride = proxyOverride;
                }

                // The PAC and auto-detect flags come from byte 8 whether or not a proxy is
                // enabled. With 8 bytes or fewer, they are not set here.
                if (defaultConnectionSettings?.Length > 8)
                {
                    config.IsAutoConfigUrlEnabled = (defaultConnectionSettings[8] & PAC_URL_ENABLED_MASK) != 0;
                    config.IsAutoDetectSettingsEnabled = (defaultConnectionSettings[8] & AUTO_DETECT_SETTINGS_ENABLED_MASK) != 0;
                }

                return config;
            }
            catch (Exception e)
            {
                Log.Error("Error when trying to get current proxy configuration on user machine. " + e.Message);
            }

            return new OsProxyConfig();
        }

        /// <summary>
        /// AppDomain data key under which SaveCurrentInternetConfiguration stores the snapshot and
        /// UnhandledException reads it.
        /// </summary>
        public const string _currentInternetConfiguration = "7D75AFAB-832C-4A55-AAE6-0EF634A6586F";
        /// <summary>
        /// Bit masks for byte 8 of DefaultConnectionSettings, shared by the read and write paths.
        /// </summary>
        static readonly byte USE_PROXY_ENABLED_MASK = 0x2;
        static readonly byte PAC_URL_ENABLED_MASK = 0x4;
        static readonly byte AUTO_DETECT_SETTINGS_ENABLED_MASK = 0x8;

        /// <summary>
        /// Takes a snapshot of the current settings so they can be put back if the process dies
        /// from an unhandled exception. Each call replaces the snapshot and adds another handler.
        /// </summary>
        public static void SaveCurrentInternetConfiguration()
        {
            var wpac = new WindowsProxyAutoConfig();
            var config = wpac.GetOsProxyConfig();

            var appDomain = AppDomain.CurrentDomain;
            appDomain.SetData(_currentInternetConfiguration, config);
            appDomain.UnhandledException += UnhandledException;
        }

        /// <summary>
        /// Restores the saved snapshot, or writes a fresh OsProxyConfig if none was saved. Write
        /// failures are logged by SetOsProxyConfig.
        /// </summary>
        public static void UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            var appDomain = AppDomain.CurrentDomain;
            var originalConfig = (OsProxyConfig)appDomain.GetData(_currentInternetConfiguration);

            var wpac = new WindowsProxyAutoConfig();
            wpac.SetOsProxyConfig(originalConfig ?? new OsProxyConfig());
        }
    }
}
