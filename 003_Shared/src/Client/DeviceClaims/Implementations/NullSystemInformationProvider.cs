/*
 * System information provider with fixed placeholder answers for when no real platform data is
 * available. It reports the OS name from PlatformInformation, a random device id, no MAC
 * addresses, interfaces or DNS suffixes, no admin rights, no firewall, and a single custom claim.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using System.Net.NetworkInformation;
using DeviceInfo = Shared.Client.DeviceClaims.Interfaces.DeviceInfo;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

public class NullSystemInformationProvider : ISystemInformationProvider
{
    /// <summary>
    /// The machine name passed here comes from a fresh DeviceInfo whose MachineName is null, so Os
    /// always gets null for it.
    /// </summary>
    public Os OsInformation
    {
        get
        {
            var name = PlatformInformation.PrintOs();
            return new Os(name, name,"x", "desktop", "x64", 
                DeviceInfo.MachineName, null); // For NullSystemInformationProvider no further Os details are known besides OS name.
        }
    }
    
    /// <summary>
    /// Builds a new instance on every read, so each access has a different Guid as DeviceId.
    /// </summary>
    public DeviceInfo DeviceInfo => new()
    {
        DeviceId = Guid.NewGuid().ToString(),
        MachineName = null,
        Platform = "all"
    };

    public Task<bool> IsAdminAsync()
    {
        return Task.FromResult(false);
    }

    public Task<string> GetClientVersionAsync()
    {
        return Task.FromResult("1.0");
    }

    public Task<string> GetLocaleAsync()
    {
        return Task.FromResult("en_us");
    }

    public Task<ComparableDictionary> GetCustomClaimsAsync()
    {
        // A single entry, "custom" → "custom1".
        return Task.FromResult<ComparableDictionary>(new ComparableDictionary(new Dictionary<string, object?>() { { "custom", "custom1" } }));
    }

    public Task<ComparableList> GetMacAddressesAsync()
    {
        return Task.FromResult(new ComparableList());
    }

    public Task<ComparableList> GetFilteredMacAddressesAsync()
	{
		// Reuses the unfiltered list, which is always empty here.
		return GetMacAddressesAsync();
	} // overrides in satellite servie; keep default for Null provider

	public Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync() => Task.FromResult<IEnumerable<NetworkInterface>>(Array.Empty<NetworkInterface>());

    public Task<IEnumerable<string>> GetDnsSuffixesAsync() => Task.FromResult(Enumerable.Empty<string>());

    public Task<bool> IsFirewallEnabledAsync() => Task.FromResult(false);

    public Task<IEnumerable<(string, string)>> GetCustomSystemInformationAsync(IEnumerable<Uri> _) => Task.FromResult(Enumerable.Empty<(string, string)>());
    //  custom info on startup overriden in satellite service; default noop for Null provider
}
