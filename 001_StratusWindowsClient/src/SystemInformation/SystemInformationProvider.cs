/*
 * Collects Windows device facts for the client: OS name and version, CPU architecture, serial
 * number, firewall and disk-encryption state, domain and security-agent identifiers, MAC
 * addresses, idle time, and diagnostic network dumps. Each lookup tries native calls, WMI, COM
 * late binding or the registry, usually falling back to the next source or to null/false instead
 * of throwing. OS caption, OS version and device serial are cached in instance fields after the
 * first successful lookup; the architecture is fixed once in the constructor. Async members mostly
 * wrap synchronous work in completed tasks, except the DNS, ipconfig and route collection, which
 * really runs external processes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using WmiLight;
using Newtonsoft.Json.Linq;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.DeviceNetwork;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.WindowsUtils;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Microsoft.Win32;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Resources;
using AdapterFilter = Shared.DeviceNetwork.WindowsAdapterFilter;
using Version = Shared.Utility.Version.ApplicationVersion;

namespace Stratus.WindowsClient.SystemInformation;

public class SystemInformationProvider : ISystemInformationProvider
{
	/// <summary>
	/// Null is tolerated: DeviceInfo then reports a null DeviceId.
	/// </summary>
	private IDeviceIdRetriever _deviceIdRetriever;
	/// <summary>
	/// Optional; when null, RunAsClient and RunAsClientAsync run the delegate under the current
	/// identity.
	/// </summary>
	private PlapImpersonator _plapImpersonator;
	private readonly string _platform;
	private readonly DefaultNetworkInformationProvider _networkInformationProvider;
	private string _osCaption;
	private string _osVersion;
	private string _deviceSerial;
	/// <summary>
	/// Separates "looked up and found nothing" from "not looked up yet", so a missing serial is
	/// cached as null instead of re-querying WMI on every call.
	/// </summary>
	private bool _deviceSerialResolved;

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool IsWow64Process2(nint process, [Out] out ushort processMachine,
		[Out] out ushort nativeMachine);

	[DllImport("winbrand.dll", CharSet = CharSet.Unicode)]
	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	private static extern string BrandingFormatString(string format);

	[DllImport("ntdll.dll")]
	private static extern void RtlGetNtVersionNumbers(ref int majorVersion, ref int minorVersion, ref int buildNumber);

	[DllImport("wscapi.dll")]
	private static extern int WscGetSecurityProviderHealth(int inValue, ref int outValue);

	[DllImport("User32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool GetLastInputInfo(ref LastInputInfo lastInputInfo);

	public SystemInformationProvider(IDeviceIdRetriever deviceIdRetriever, PlapImpersonator plapImpersonator = null)
	{
		_deviceIdRetriever = deviceIdRetriever;
		_plapImpersonator = plapImpersonator;
		// Computed once here, so every OsInformation result reuses the same architecture string.
		_platform = IsArm64() ? "arm64" : "x64";
		_networkInformationProvider = new DefaultNetworkInformationProvider(new AdapterFilter());
	}


	public Os OsInformation
	{
		get
		{
			// OsInformation also reads DeviceInfo, which builds a new object and calls the device
			// ID retriever on each access.
			var osName = GetOsName();
			var osVersion = GetOsVersion();
			return new Os(osName, "windows", osVersion, "desktop", _platform, DeviceInfo.MachineName);
		}
	}

	/// <summary>
	/// Compares the native machine value from IsWow64Process2 against the single constant this
	/// method treats as ARM64; every failure path reports false, so the constructor falls back to
	/// "x64".
	/// </summary>
	private static bool IsArm64()
	{
		try
		{
			var process = Process.GetCurrentProcess().Handle;
			IsWow64Process2(process, out ushort _, out ushort nativeMachine);
			return nativeMachine == 0xAA64;
		}
		catch (EntryPointNotFoundException)
		{
			Log.Debug("Can't get the system architecture. Must be an old Windows.");
			return false;
		}
		catch (Win32Exception)
		{
			Log.Debug("Can't get process handle. Must be PLAP. Good thing we don't support ARM64 on PLAP.");
			return false;
		}
		catch (Exception ex)
		{
			Log.Warn($"Failed to determine ARM64 architecture. {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// A fresh instance is built on every access.
	/// </summary>
	public DeviceInfo DeviceInfo => new()
	{
		DeviceId = _deviceIdRetriever?.RetrieveDeviceId(),
		MachineName = Environment.MachineName,
		Platform = "desktop.windows.all"
	};

	public Task<bool> IsAdminAsync() => Task.FromResult(WindowsPrincipalHelper.IsCurrentUserAdministrator());


	/// <summary>
	/// Checks whether the current process token is in the Administrator role, so an unelevated
	/// member of the group yields false here.
	/// </summary>
	public Task<bool> IsElevatedAsync()
	{
		using var identity = WindowsIdentity.GetCurrent();
		var principal = new WindowsPrincipal(identity);
		return Task.FromResult(principal.IsInRole(WindowsBuiltInRole.Administrator));
	}

	public Task<string> GetClientVersionAsync() => Task.FromResult(Version.Current().Version);

	/// <summary>
	/// Caches only a non-empty caption; if every source yields null, "Unknown" is returned and the
	/// whole chain is retried on the next call.
	/// </summary>
	public string GetOsName()
	{
		if (String.IsNullOrEmpty(_osCaption))
			try
			{
				_osCaption = BrandingFormatString("Microsoft %WINDOWS_LONG%");
			}
			catch
			{
				try
				{
					_osCaption = WMIHandler.GetWMIInfo($"Win32_OperatingSystem", "Caption")
						?.Trim();
				}
				catch
				{
					// Last fallback: the registry product name gets a "Microsoft " prefix when
					// missing, so it matches the shape of the other two sources.
					_osCaption = (string)Microsoft.Win32.Registry.LocalMachine
						.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")
						?.GetValue("ProductName");
					if (_osCaption != null && !_osCaption.StartsWith("Microsoft ")) _osCaption = "Microsoft " + _osCaption;
				}
			}

		return _osCaption ?? "Unknown";
	}

	/// <summary>
	/// Uses the ntdll call instead of Environment.OSVersion; the three parts are joined as
	/// "major.minor.build".
	/// </summary>
	private string GetOsVersion()
	{
		if (String.IsNullOrEmpty(_osVersion))
		{
			int major = 0, minor = 0, build = 0;
			RtlGetNtVersionNumbers(ref major, ref minor, ref build);
			// Keeps only the low 16 bits of the build value; any upper bits the call sets are
			// dropped before formatting.
			build &= 0xffff;
			_osVersion = String.Join(".", new int[] { major, minor, build });
		}

		return _osVersion ?? "Unknown";
	}

	public Task<string> GetLocaleAsync()
	{
		var culture = CultureInfo.InstalledUICulture;
		return Task.FromResult(culture.Name.ToLower());
	}

	public Task<string> GetDeviceSerialAsync()
	{
		if (_deviceSerialResolved)
		{
			return Task.FromResult(_deviceSerial);
		}

		// Whitespace is trimmed and an empty result becomes null, so callers see either a real
		// serial or null.
		var serial = WMIHandler.GetWMIInfo("Win32_BIOS", "SerialNumber", "WMI failed while retrieving serial number.")?.Trim();
		_deviceSerial = String.IsNullOrEmpty(serial) ? null : serial;
		_deviceSerialResolved = true;
		return Task.FromResult(_deviceSerial);
	}

	public Task<bool> IsFirewallEnabledAsync()
	{
		// A null from the Security Center query (nonzero result code or exception) means "unknown"
		// and triggers the COM firewall-manager fallback; a definite true or false is used as is.
		return IsFirewallEnabledWindowsSecurityCenter() is { } isFirewallEnabled
			? Task.FromResult(isFirewallEnabled)
			: Task.FromResult(IsFirewallEnabledHNetCfgFwMgr());
	}


	private bool? IsFirewallEnabledWindowsSecurityCenter()
	{
		// https://learn.microsoft.com/en-us/windows/win32/api/wscapi/ne-wscapi-wsc_security_provider_health
		const int wscSecurityProviderFirewall = 1;
		try
		{
			var value = -1;
			var result = WscGetSecurityProviderHealth(wscSecurityProviderFirewall, ref value);
			if (result != 0)
			{
				Log.Info($"WSC API call for firewall status failed with result code {result}");
				return null;
			}

			// https://learn.microsoft.com/en-us/windows/win32/api/wscapi/ne-wscapi-wsc_security_provider_health
			// 0 - good, everything else means it's off for some reason.
			return value == 0;
		}
		catch (Exception ex)
		{
			Log.Warn($"Failed to retrieve firewall status via WSC. {ex.Message}");
			Log.Debug(ex.ToString());
			return null;
		}
	}

	/// <summary>
	/// Late-bound call through reflection on a COM object; a null argument array is replaced by an
	/// empty one.
	/// </summary>
	private static object InvokeComMember(object target, string memberName, BindingFlags flags, params object[] args) =>
		target!.GetType().InvokeMember(memberName, flags, null, target, args ?? Array.Empty<object>());


	/// <summary>
	/// Walks FwMgr, LocalPolicy, CurrentProfile and FirewallEnabled; any missing link, a non-bool
	/// result or an exception yields false.
	/// </summary>
	private bool IsFirewallEnabledHNetCfgFwMgr()
	{
		try
		{
			var firewallManagerType = Type.GetTypeFromProgID("HNetCfg.FwMgr", throwOnError: false)!;
			var firewallManager = firewallManagerType == null ? null : Activator.CreateInstance(firewallManagerType);
			if (firewallManager is null)
				return false;

			var policy = InvokeComMember(firewallManager, "LocalPolicy", BindingFlags.GetProperty);
			if (policy is null)
				return false;

			var currentProfile = InvokeComMember(policy, "CurrentProfile", BindingFlags.GetProperty);
			if (currentProfile is null)
				return false;

			var isEnabled = InvokeComMember(currentProfile, "FirewallEnabled", BindingFlags.GetProperty);
			return (isEnabled as bool?).GetValueOrDefault();
		}
		catch (Exception ex)
		{
			Log.Warn($"Failed to retrieve firewall status. {ex.Message}");
			Log.Debug(ex.ToString());
			return false;
		}
	}


	/// <summary>
	/// Gathers three diagnostic text files; each external command has a 10-second timeout.
	/// </summary>
	public async Task<IEnumerable<(string, string)>> GetCustomSystemInformationAsync(IEnumerable<Uri> dnsAddressesToResolve)
	{
		var systemRoot = Environment.GetEnvironmentVariable("systemroot");
		const int timeoutMs = 10000;

		var dnsTask = GetDnsInfo(dnsAddressesToResolve);
		var ipconfigTask = ConsoleExecutor.ExecuteAsync(systemRoot + @"\System32\ipconfig.exe", "/all", timeoutMs);
		var routeTask = ConsoleExecutor.ExecuteAsync(systemRoot + @"\System32\ROUTE.exe", "print", timeoutMs);

		// All three run concurrently; the awaits after WhenAll only unwrap results that are
		// already complete.
		await Task.WhenAll(dnsTask, ipconfigTask, routeTask).ConfigureAwait(false);
		var dns = await dnsTask.ConfigureAwait(false);
		var ipconfig = await ipconfigTask.ConfigureAwait(false);
		var route = await routeTask.ConfigureAwait(false);

		// Each tuple is a file name paired with the content to store under it.
		var result = new List<(string Name, string Content)>
		{
			("dns.txt", dns),
			("network-information.txt", ipconfig.FullOutput),
			("routes.txt", route.FullOutput)
		};
		return result;
	}

	/// <summary>
	/// Builds one PowerShell command line: a Resolve-DnsName per host followed by the effective
	/// name-resolution policy, joined with "; ".
	/// </summary>
	private static async Task<string> GetDnsInfo(IEnumerable<Uri> dnsAddressesToResolve)
	{
		var hosts = dnsAddressesToResolve.Select(x => x.Host).ToList();
		if (hosts.Count == 0)
			return "No app shortcut DNS addresses to resolve.";

		var dnsCommands = hosts.Select(host => $"Resolve-DnsName -QuickTimeout -Name {QuotePowerShellLiteral(host)}")
			.Append("Get-DnsClientNrptPolicy -Effective");
		var concatenatedDnsCommands = string.Join("; ", dnsCommands);
		var timeoutMs = 10000;
		// The joined script is wrapped in double quotes, which is why QuotePowerShellLiteral
		// strips double quotes from each host.
		var arguments = $"-InputFormat none -NonInteractive -NoProfile -Command \"{concatenatedDnsCommands}\"";

		var processResult = await ConsoleExecutor.ExecuteAsync(WindowsPaths.PowerShellPath,  arguments, timeoutMs).ConfigureAwait(false);

		// Only a timeout triggers the fallback; output from a run that finished with errors is
		// returned as is.
		if (!processResult.TimedOut)
		{
			return processResult.FullOutput;
		}

		return processResult.FullOutput + Environment.NewLine + "Fallback info: " + await GetBackupDnsInfoAsync(hosts).ConfigureAwait(false);
	}

	/// <summary>
	/// Produces a single-quoted PowerShell literal: inner single quotes are doubled and double
	/// quotes removed, so o'ne"x becomes 'o''nex'. Null becomes ''.
	/// </summary>
	private static string QuotePowerShellLiteral(string value) =>
		"'" + (value ?? string.Empty).Replace("\"", string.Empty).Replace("'", "''") + "'";

	/// <summary>
	/// Every lookup shares one cancellation source that fires after one second, so the whole
	/// fallback takes about that long at most.
	/// </summary>
	private static async Task<string> GetBackupDnsInfoAsync(IEnumerable<string> hosts)
	{
		using var cancellationSource = new CancellationTokenSource(TimeSpan.FromSeconds(1));
		var tasks = hosts.Select(async host =>
		{
			try
			{
				// Each host maps to either its entry's log string, "Lookup timed out." or the
				// exception message, so one failure never fails the others.
				var entry = await Dns.GetHostEntryAsync(host, cancellationSource.Token).ConfigureAwait(false);
				return entry.ToLogString();
			}
			catch (OperationCanceledException)
			{
				return "Lookup timed out.";
			}
			catch (Exception e)
			{
				return e.Message;
			}
		});
		var results = await Task.WhenAll(tasks).ConfigureAwait(false);
		return "Fallback result from built in DNS resolver:\n" + String.Join("\n", results);
	}

	/// <summary>
	/// Claims always include isDomain and isAzureDomain; other keys are added only when their value
	/// could be found.
	/// </summary>
	public Task<ComparableDictionary> GetCustomClaimsAsync()
	{
		var isDomain = Stratus.WindowsClient.WindowsUtils.DomainUtils.IsInDomain();
		var (isAzureAdJoined, azureTenantId) = DomainUtils.GetAzureDomainInfo();
		var claims = new ComparableDictionary(new Dictionary<string, object>
		{
			{ "isDomain", isDomain },
			{ "isAzureDomain", isAzureAdJoined }
		});
		// Domain membership takes priority: a machine reporting both gets the DNS domain name, not
		// the tenant ID.
		if (isDomain)
		{
			claims["domainName"] = GetDomainName();
		}
		else if (isAzureAdJoined)
		{
			claims["domainName"] = azureTenantId;
		}

		// A null status (lookup failed or undetermined) leaves fullDiskEncryption out instead of
		// reporting false.
		var bitlockerCompleted = GetBitlockerStatus();
		if (bitlockerCompleted != null)
		{
			claims["fullDiskEncryption"] = bitlockerCompleted.Value;
		}

		var crowdstrike = Microsoft.Win32.Registry.LocalMachine
			.OpenSubKey($@"SYSTEM\CrowdStrike\{{9b03c1d9-3138-44ed-9fae-d9f4c034b88d}}\{{16e0423f-7058-48c9-a204-725362b67639}}\Default")
			?.GetValue("AG");
		if (crowdstrike != null)
		{
			try
			{
				// The binary registry value is hex-encoded in lower case, for example bytes 0xAB,
				// 0x01 give "ab01"; a non-binary value hits the cast catch.
				claims["crowdstrikeAid"] = Convert.ToHexString((byte[])crowdstrike).ToLower();
			}
			catch (Exception ex) when (ex is InvalidCastException or ArgumentNullException)
			{
				Log.Warn("Failed to read CrowdStrike Agent ID from registry.");
			}
		}
		var intuneDid = GetIntuneDid();
		if (intuneDid != null)
		{
			claims["intuneDid"] = intuneDid;
		}

		var sentinelOneDid = GetSentinelOneDeviceId();
		if (!string.IsNullOrEmpty(sentinelOneDid))
		{
			claims["sentinelOneDid"] = sentinelOneDid;
		}

		return Task.FromResult(claims);
	}

	/// <summary>
	/// The drive is the first two characters of the system directory's root, for example
	/// "C:\Windows\system32" gives "C:". LocalSystem uses WMI; any other account uses the shell.
	/// </summary>
	private static bool? GetBitlockerStatus()
	{
		try
		{
			var drive = Path.GetPathRoot(Environment.SystemDirectory)?[.. 2] ?? "C:";
			var currentUser = WindowsIdentity.GetCurrent();
			var systemUser = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
			if (currentUser.User == systemUser)
				return GetBitlockerStatusSystem(drive);

			return GetBitlockerStatusUser(drive);
		}
		catch (Exception ex)
		{
			Log.Warn($"Failed to retrieve bitlocker status. {ex.Message}");
			Log.Debug(ex.ToString());
			return null;
		}
	}

	/// <summary>
	/// The WMI encryption namespace is queried only when running as LocalSystem. ConversionStatus 1
	/// maps to true; when no volume matches the drive, FirstOrDefault over bools returns false, not
	/// null.
	/// </summary>
	private static bool? GetBitlockerStatusSystem(string drive)
	{
		using var scope = new WmiConnection("root\\cimv2\\security\\MicrosoftVolumeEncryption");
		return scope.CreateQuery("SELECT * FROM Win32_Encryptablevolume")
			.Where(obj => obj.GetPropertyValue("DriveLetter")?.ToString() == drive)
			.Select(obj => obj.GetPropertyValue<uint>("ConversionStatus"))
			.Select(status => status == 1)
			.FirstOrDefault();
	}

	/// <summary>
	/// Reads the shell's volume property; only an int result counts, with 1 mapped to true and
	/// anything else to false. A missing COM object or non-int value gives null.
	/// </summary>
	private static bool? GetBitlockerStatusUser(string drive)
	{
		var shellApplication = Type.GetTypeFromProgID("Shell.Application", throwOnError: false);
		var application = shellApplication == null ? null : Activator.CreateInstance(shellApplication);
		if (application is null)
			return null;

		var namespaceObj = InvokeComMember(application, "NameSpace", BindingFlags.InvokeMethod, drive);
		if (namespaceObj is null)
			return null;

		var self = InvokeComMember(namespaceObj, "Self", BindingFlags.GetProperty);
		if (self is null)
			return null;

		var protectionValue = InvokeComMember(self, "ExtendedProperty", BindingFlags.InvokeMethod,
			"System.Volume.BitLockerProtection");

		if (protectionValue is int number)
			return number == 1;

		return null;
	}

	/// <summary>
	/// Returns the first EntDMID found under any enrollment subkey, in the order GetSubKeyNames
	/// returns them, or null when none has one.
	/// </summary>
	private object GetIntuneDid()
	{
		var enrollmentsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments");
		if (enrollmentsKey is not null)
			foreach (var subKeyName in enrollmentsKey.GetSubKeyNames())
			{
				var intuneDid = enrollmentsKey.OpenSubKey(subKeyName)
					?.OpenSubKey("DMClient")
					?.OpenSubKey("MS DM Server")
					?.GetValue("EntDMID");
				if (intuneDid != null)
				{
					return intuneDid;
				}
			}

		return null;
	}

	/// <summary>
	/// Reads the agent ID from the JSON status returned by a helper COM object; an absent ProgID,
	/// null status, bad JSON or missing key yields null.
	/// </summary>
	private static string GetSentinelOneDeviceId()
	{
		var sentinelHelperType = Type.GetTypeFromProgID("SentinelHelper.1", throwOnError: false);
		if (sentinelHelperType == null)
		{
			Log.Debug("Sentinel Helper COM object not found.");
			return null;
		}

		try
		{
			var sentinelHelper = Activator.CreateInstance(sentinelHelperType);
			if (sentinelHelper is null)
				return null;

			var status = (string)InvokeComMember(sentinelHelper, "GetAgentStatusJSON", BindingFlags.InvokeMethod);
			Log.Debug($"Agent status json is {status}.");
			if (status is null)
				return null;
			var statusJson = JObject.Parse(status);
			return (string)statusJson["agent-id"];
		}
		catch (Exception ex)
		{
			Log.Warn($"Failed to get Sentinel One device ID." + ex.Message);
			return null;
		}
	}

	/// <summary>
	/// Any failure reading the DNS domain is swallowed and reported as null.
	/// </summary>
	private static string GetDomainName()
	{
		try
		{
			return IPGlobalProperties.GetIPGlobalProperties().DomainName;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public Task<bool> IsMultiUserAsync()
	{
		// True only when the call returns OK; every other result is false.
		return Task.FromResult(SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK);
	}

	public Task<bool> IsAlwaysOnAsync()
	{
		// Only a stored value of exactly 1 counts as enabled.
		return Task.FromResult(RegistryManager.ReadRegValueInt(
			RegistryQueries.RegistryApplicationAlwaysOn, RegistryView.Default) == 1);
	}

	public Task<ComparableList> GetMacAddressesAsync() =>
		Task.FromResult(DeviceClaimCollector.GetMacAddresses());

	public Task<ComparableList> GetFilteredMacAddressesAsync() =>
		Task.FromResult(DeviceClaimCollector.GetMacAddresses(_networkInformationProvider.GetFilteredNetworkInterfaces));

	public Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync() =>
		Task.FromResult(_networkInformationProvider.GetFilteredNetworkInterfaces());

	public Task<IEnumerable<string>> GetDnsSuffixesAsync() =>
		Task.FromResult(_networkInformationProvider.GetDnsSuffixes());

	/// <summary>
	/// Mirrors the native input-info structure; cbSize must be set before the call.
	/// </summary>
	private struct LastInputInfo
	{
		public uint cbSize;
		public uint dwTime;
	}

	public int SystemIdleTime
	{
		get
		{
			var lastInputInfo = new LastInputInfo();
			lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);
			if (!GetLastInputInfo(ref lastInputInfo))
			{
				Log.Warn("Failed to get system idle time.");
				return 0;
			}

			Log.Debug($"Current tick count: {(uint)Environment.TickCount} - Last input: {lastInputInfo.dwTime}");
			var tickCount = unchecked((uint)Environment.TickCount);
			// Unsigned subtraction survives tick-count wraparound: tickCount 500 and dwTime
			// 4294967000 give 796 ms, which is 0 seconds.
			var diff = tickCount - lastInputInfo.dwTime;
			var seconds = diff / 1000;

			return (int)seconds;
		}
	}

	/// <summary>
	/// Returns FileInfo objects without checking that the files exist.
	/// </summary>
	public Task<IEnumerable<FileInfo>> GetConfigFilesAsync()
	{
		return Task.FromResult<IEnumerable<FileInfo>>([
			new FileInfo(Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"Evsatix", "config.json")),
			new FileInfo(Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.Windows),
				"inf", "setupapi.dev.log"
			))
		]);
	}

	public string AppDataDirectory => ProgramPaths.GetLocalConfigPath();

	/// <summary>
	/// Each tuple pairs a directory with the label it is collected under.
	/// </summary>
	public Task<IEnumerable<(string Path, string Name)>> GetLogPathsAsync()
	{
		var applicationPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"EvsaTix", "Logs");
		var driverPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			"EvsaTix");
		return Task.FromResult<IEnumerable<(string, string)>>([
			(driverPath, $"driver"),
			(applicationPath, $"application"),
		]);
	}

	/// <summary>
	/// An exception while reading the user name yields null instead of propagating.
	/// </summary>
	public Task<string> GetCurrentUserAsync()
	{
		try
		{
			return Task.FromResult(Environment.UserName);
		}
		catch (Exception)
		{
			return Task.FromResult<string>(null);
		}
	}

	/// <summary>
	/// With an impersonator the delegate runs through ImpersonateOrRun; otherwise it runs directly
	/// under the current identity.
	/// </summary>
	public T RunAsClient<T>(Func<T> func)
	{
		if (_plapImpersonator != null)
		{
			Log.Info("Running function with impersonated client.");
			return _plapImpersonator.ImpersonateOrRun(func);
		}
		else
		{
			return func();
		}
	}

	public Task<T> RunAsClientAsync<T>(Func<Task<T>> func)
	{
		if (_plapImpersonator != null)
		{
			Log.Info("Running function with impersonated client.");
			return _plapImpersonator.ImpersonateOrRunAsync(func);
		}
		else
		{
			return func();
		}
	}
}
