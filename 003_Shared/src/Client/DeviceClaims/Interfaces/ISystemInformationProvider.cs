using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    /// <summary>
    /// Default per-user application data folder, under local application data.
    /// </summary>
    string AppDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Evsatix SDP");

    DeviceInfo DeviceInfo { get; }
    Os OsInformation { get; }

    /// <summary>
    /// The default getter always reports 0 and the setter ignores the value.
    /// </summary>
    int SystemIdleTime
    {
        get => 0;
        set { }
    }

    Task<ComparableList> GetMacAddressesAsync();
    Task<ComparableList> GetFilteredMacAddressesAsync();
    Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync();

    Task<IEnumerable<string>> GetDnsSuffixesAsync();

    Task<bool> IsAdminAsync();

    /// <summary>
    /// Defaults to not elevated, so with the default, scripts are not skipped for elevation.
    /// </summary>
    Task<bool> IsElevatedAsync() => Task.FromResult(false);

    Task<string> GetClientVersionAsync();

    Task<string> GetLocaleAsync();

    Task<string> GetDeviceSerialAsync() => Task.FromResult<string>(null);

    Task<bool> IsFirewallEnabledAsync();

    /// <summary>
    /// Retrieves platform-specific system information based on a collection of DNS addresses. Each DNS entry in the
    /// collection is resolved and then processed to populate corresponding details such as hardware identifiers,
    /// specific configuration data, or other information that requires platform-specific handling.
    /// </summary>
    /// <param name="dnsAddressesToResolve">
    /// A collection of URIs representing DNS addresses to be resolved,
    /// where each URI provides the necessary context for fetching and processing platform-specific system information.
    /// </param>
    /// <returns>
    /// A task that results in an enumerable collection of tuples,
    /// with each tuple containing the resolved DNS host as the <c>Item1</c> and the corresponding platform-specific system
    /// information as the <c>Item2</c>.
    /// </returns>
    Task<IEnumerable<(string, string)>> GetCustomSystemInformationAsync(IEnumerable<Uri> dnsAddressesToResolve);

    Task<ComparableDictionary> GetCustomClaimsAsync();

    Task<bool> IsMultiUserAsync() => Task.FromResult(false);

    Task<bool> IsAlwaysOnAsync() => Task.FromResult(false);

    Task<string> GetCurrentUserAsync() => Task.FromResult(string.Empty);

    void SetWebInformation(string locale, string osName, string deviceId, object browser)
    {
    }

    Task<IEnumerable<FileInfo>> GetConfigFilesAsync() => Task.FromResult((IEnumerable<FileInfo>)new List<FileInfo>());

    /// <summary>
    /// Log folders to pack into a log package, each with the folder name it gets in the zip.
    /// </summary>
    Task<IEnumerable<(string Path, string Name)>> GetLogPathsAsync() => Task.FromResult(Enumerable.Empty<(string, string)>());

    /// <summary>
    /// Default runs func in the current context; an implementation may run it under another
    /// identity.
    /// </summary>
    T RunAsClient<T>(Func<T> func) => func();

    Task<T> RunAsClientAsync<T>(Func<Task<T>> func) => func();
}

public static class Extension
{
    public static async Task<IEnumerable<string>> GetFilteredDnsSuffixesAsync(this ISystemInformationProvider provider)
    {
        // Drops empty suffixes and the bare root ".", which carry no domain.
        return (await provider.GetDnsSuffixesAsync().ConfigureAwait(false))
            .Where(x => !string.IsNullOrEmpty(x) && x != ".");
    }

    private static bool IsProxyEnabled()
    {
        try
        {
            // A fixed probe address; a proxy counts as on only when the default proxy maps it
            // elsewhere.
            var resource = new Uri("http://www.evsatix.com");
            var proxy = WebRequest.DefaultWebProxy?.GetProxy(resource);
            return proxy != null && proxy != resource;
        }
        catch (Exception e)
        {
            Log.Info($"Failed to get proxy info. {e.Message}");
            // Lookup errors are treated as no proxy, so building the log contract does not fail.
            return false;
        }
    }

    /// <summary>
    /// Calls the provider's queries one after another; any failing query other than the proxy check
    /// fails the whole call.
    /// </summary>
    public static async Task<LoggableSystemInfoContract> GetLoggableSystemInfoContractAsync(
        this ISystemInformationProvider provider)
    {
        string username = await provider.GetCurrentUserAsync().ConfigureAwait(false);
        var isAdmin = await provider.IsAdminAsync().ConfigureAwait(false);
        var isElevated = await provider.IsElevatedAsync().ConfigureAwait(false);
        var clientVersion = await provider.GetClientVersionAsync().ConfigureAwait(false);
        var locale = await provider.GetLocaleAsync().ConfigureAwait(false);
        var isMultiUser = await provider.IsMultiUserAsync().ConfigureAwait(false);
        var isAlwaysOn = await provider.IsAlwaysOnAsync().ConfigureAwait(false);
        var customClaims = await provider.GetCustomClaimsAsync().ConfigureAwait(false);
        bool isFirewallEnabled = await provider.IsFirewallEnabledAsync().ConfigureAwait(false);
        var deviceSerial = await provider.GetDeviceSerialAsync().ConfigureAwait(false);

        return new LoggableSystemInfoContract
        {
            Os = provider.OsInformation,
            Username = username,
            IsAdmin = isAdmin,
            IsElevated = isElevated,
            ClientVersion = clientVersion,
            Locale = locale,
            IsMultiUser = isMultiUser,
            IsAlwaysOn = isAlwaysOn,
            CustomClaims = customClaims,
            IsFirewallEnabled = isFirewallEnabled,
            ProxyEnabled = IsProxyEnabled(),
            DeviceSerial = deviceSerial
        };
    }
}

public class LoggableSystemInfoContract
{
    public Os Os { get; init; }
    public string Username { get; init; }
    public bool IsAdmin { get; init; }
    public bool IsElevated { get; init; }
    public string ClientVersion { get; init; }
    public string Locale { get; init; }
    public bool IsMultiUser { get; init; }
    public bool IsAlwaysOn { get; init; }
    public Dictionary<string, object> CustomClaims { get; init; }
    public bool IsFirewallEnabled { get; init; }
    public bool ProxyEnabled { get; init; }
    public string DeviceSerial { get; init; }
}
