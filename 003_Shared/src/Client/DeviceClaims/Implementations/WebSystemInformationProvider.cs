/*
 * Supplies system information for the web client, where most data comes from the browser and not
 * the machine. Locale, OS name, device id and browser details stay unset until SetWebInformation
 * stores them. OsInformation, GetLocaleAsync and GetCustomClaimsAsync read those fields
 * afterwards. Network, MAC, admin and firewall queries return empty or false results, and log
 * paths are built from the directory given at construction.
 */
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Utility.Version;
using System.Net.NetworkInformation;
using DeviceInfo = Shared.Client.DeviceClaims.Interfaces.DeviceInfo;
using BrowserInformation = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts.BrowserInformation;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

public class WebSystemInformationProvider: ISystemInformationProvider
{
     private string _logDirectory;
     private string? _locale;
     private string? _osName;
     private BrowserInformation? _browser;

     public WebSystemInformationProvider(string logDirectory)
     {
          _logDirectory = logDirectory;
          // Created once and kept, so the DeviceId set later by SetWebInformation persists across
          // reads.
          DeviceInfo = new DeviceInfo() { MachineName = Environment.MachineName, Platform = "web" };
     }

     public DeviceInfo DeviceInfo { get; }

     public Os OsInformation
     {
         get
         {
             // Before SetWebInformation has run, _osName is null, so the Os gets a null name and
             // an empty family.
             string osFamily = ParseFamily(_osName);
             return new Os(_osName!, osFamily, "unknown", _browser?.DeviceType,
                 "unknown", DeviceInfo.MachineName, null);
         }
     }

    public Task<ComparableList> GetMacAddressesAsync()
    {
        return Task.FromResult(new ComparableList());
    }

    public Task<ComparableList> GetFilteredMacAddressesAsync()
	{
		return GetMacAddressesAsync();
	}

	public Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync() => Task.FromResult<IEnumerable<NetworkInterface>>(Array.Empty<NetworkInterface>());

    public Task<IEnumerable<string>> GetDnsSuffixesAsync() => Task.FromResult(Enumerable.Empty<string>());

    public Task<string> GetClientVersionAsync()
     {
         string version = ApplicationVersion.Current().Version;

         return Task.FromResult(version);
     }

     public Task<ComparableDictionary> GetCustomClaimsAsync()
     {
         return Task.FromResult<ComparableDictionary>(new ComparableDictionary(new Dictionary<string, object?>() { { "browser", _browser } }));
     }

     /// <summary>
     /// Maps known names to a family, for example "Ubuntu 22.04" → "linux" and "Windows 11" →
     /// "windows". Unknown names come back lowercased, so "Android 14" → "android 14", and null
     /// gives "".
     /// </summary>
     private static string ParseFamily(string? osName)
     {
         var osNameLower = osName?.ToLower();
         if (osNameLower == null)
         {
             return "";
         }

         if (osNameLower.Contains("ubuntu") || osNameLower.Contains("fedora") || osNameLower.Contains("centos"))
         {
             return "linux";
         }
         if (osNameLower.Contains("macos"))
         {
             return "macOS";
         }
         if (osNameLower.Contains("windows"))
         {
             return "windows";
         }

         return osNameLower;
     }

     public Task<string> GetLocaleAsync()
     {
         // Yields null until SetWebInformation has stored a locale.
         return Task.FromResult(_locale!);
     }

     public Task<bool> IsAdminAsync() => Task.FromResult(false);
     public Task<bool> IsFirewallEnabledAsync() => Task.FromResult(false);
     public Task<IEnumerable<(string, string)>> GetCustomSystemInformationAsync(IEnumerable<Uri> _) => Task.FromResult(Enumerable.Empty<(string, string)>());

     /// <summary>
     /// Must run before the OS, locale and custom-claim reads carry real values. The locale is
     /// lowercased, for example "en-US" → "en-us". A browser object of any type other than
     /// BrowserInformation makes the cast throw InvalidCastException.
     /// </summary>
     public void SetWebInformation(string locale, string osName, string deviceId, object? browser)
     {
         _locale = locale?.ToLower();
         _osName = osName;
         DeviceInfo.DeviceId = deviceId;
         _browser = (BrowserInformation?)browser;
         if (_browser != null) // Possibly null in case no user agent info available. Should usually be set with default values, but test for safety.
         {
             Log.Info($"Browser: {_browser.Name} {_browser.Version}, " +
                         $"Web Engine: {_browser.Engine}, " +
                         $"TimeZone: {_browser.TimeZone}, " +
                         $"DeviceType: {_browser.DeviceType}, " +
                         $"CPUArch: {_browser.CpuArch}, "+
                         $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                         $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                         $"Nr. of Plugins: {_browser.Plugins?.Length}");
         }
     }

     /// <summary>
     /// Two log folders under the log directory, each paired with its name.
     /// </summary>
     public Task<IEnumerable<(string Path, string Name)>> GetLogPathsAsync()
     {
         return Task.FromResult<IEnumerable<(string, string)>>(
             [
                 (Path.Combine(_logDirectory, "application"), "application"),
                 (Path.Combine(_logDirectory, "driver"), "driver")
             ]
         );
     }

     /// <summary>
     /// Parent of the log directory, so "/data/app/logs" gives "/data/app"; a root path has no
     /// parent and falls back to the log directory itself.
     /// </summary>
     public string AppDataDirectory => Path.GetDirectoryName(_logDirectory) ?? _logDirectory;
}
