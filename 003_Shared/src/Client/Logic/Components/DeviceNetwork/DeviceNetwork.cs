/*
 * Watches the device's network so other components can react: it raises OnIpAddressChange when the
 * set of usable adapter addresses changes, and suspends or resumes through OnSuspendAsync and
 * OnResume depending on whether the trusted DNS suffix from the authorization data is present.
 * InitializeAsync must run first. It records the baseline address set and subscribes to OS
 * address-change notifications, which reset the shared retry timer so the next check comes sooner.
 * ProcessAsync is then called repeatedly with the current time and only does work when that timer
 * is due. A no-op implementation and a wrapper that owns the OS event subscription complete the
 * file.
 */
using Shared.Base;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    public DeviceNetworkLogic(ITokenProvider tokenProvider, SiteStatusProvider siteStatusProvider, ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;
        _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency);
    }

    public event Func<Task>? OnSuspendAsync;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    /// <summary>
    /// Must run before ProcessAsync, because IP changes are only reported once _adapterIps holds a
    /// set. If enumeration fails here the baseline is an empty set, so the first non-empty result
    /// from ProcessAsync counts as a change.
    /// </summary>
    public async Task InitializeAsync()
    {
        Log.Debug("Getting initial network info.");
        _adapterIps = await GetValidAdapterIpsAsync().ConfigureAwait(false);
        Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");
        // Subscribed only after the baseline is stored, so an early notification only shortens the
        // timer and never races with a missing baseline.
        _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
    }

    // Gets the normalized adapter description + IP address of IP v4 or v6, where valid, for the filtered adapters that are operational.
    private async Task<HashSet<(string NormalizedDescription, string Address)>> GetValidAdapterIpsAsync()
    {
        try
        {
            // Pairs are compared with SetEquals, so order does not matter, duplicates collapse,
            // and a changed description with the same address also counts as a change.
            var res = new HashSet<(string, string)>();
            foreach (var networkInterface in await _systemInformationProvider.GetFilteredNetworkInterfacesAsync().ConfigureAwait(false))
            {
                Log.Debug($"Checking adapter {networkInterface.Name}.");
                var normalizedDescription = networkInterface.Description.ToLower();
                // Adapters that are not Up contribute no addresses, so an adapter going down
                // shrinks the set and shows up as a change.
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug($"Adapter {networkInterface.Name} is ignored.");
                    continue;
                }
                foreach (var address in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {address.Address} for adapter {networkInterface.Name}.");
                    var b = address.Address.GetAddressBytes();
                    string ip = address.Address.ToString();
                    // Inside this switch, `continue` skips to the next address and `break` falls
                    // through to the Add below.
                    switch (address.Address.AddressFamily)
                    {
                        case AddressFamily.InterNetwork:
                            // Drops unspecified (0.x), loopback (127.x), link-local (169.254.x)
                            // and limited broadcast addresses by their text form.
                            if (ip.StartsWith("0.") || ip.StartsWith("127.") || ip.StartsWith("169.254.") || ip == "255.255.255.255")
                            {
                                continue;
                            }
                            // Multicast has top bits 1110, so the first byte is 224 to 239. For
                            // example, 239 is 0xEF, and 0xEF & 0xF0 = 0xE0, so it is skipped; 223
                            // is 0xDF, which gives 0xD0, so it is kept.
                            if ((b[0] & 0xf0) == 0xe0) // Class D
                            {
                                continue;
                            }
                            break;
                        case AddressFamily.InterNetworkV6:
                            // Drops unspecified (all-zero) and loopback addresses, addresses whose
                            // text starts with "2001::", and fe80::/10 link-local addresses. For
                            // example, fe80 gives 0x80 & 0xC0 = 0x80 and is skipped, while fec0
                            // gives 0xC0 and is kept.
                            if (b.All(x => x == 0) ||
                                ip == "::1" ||
                                (b[0] == 0xfe && (b[1] & 0xc0) == 0x80) ||
                                ip.StartsWith("2001::"))
                            {
                                continue;
                            }
                            break;
                        default:
                            continue;
                    }
                    res.Add((normalizedDescription, ip));
                }
            }
            return res;
        }
        catch (Exception ex)
        {
            // Any failure yields an empty set, which ProcessAsync ignores, so the previous
            // baseline stays in place.
            Log.Warn($"GetValidAdapterIps exception: {ex}");
            return new HashSet<(string, string)>();
        }
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // While the site status provider reports suspension that this component did not cause, no
        // checks run at all. Once this component has suspended itself, checks continue so it can
        // detect when to resume.
        if (_siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }
        if (!_checkDeviceNetworkRetryTimer.IsDue(currentTime))
        {
            return;
        }

        var newIps = await GetValidAdapterIpsAsync().ConfigureAwait(false);
        // An empty result is never stored, so losing every address, or an enumeration error,
        // raises no event. If the same addresses return later, they still match the old baseline.
        if (newIps.Any() && _adapterIps is not null && !_adapterIps.SetEquals(newIps))
        {
            Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
                     $"After: {string.Join(", ", newIps)}");
            _adapterIps = newIps;
            OnIpAddressChange?.Invoke();
        }

        // The timer restarts only on runs that got this far, and before the DNS check, so the next
        // check is scheduled from this run's time whatever the DNS outcome is.
        _checkDeviceNetworkRetryTimer.Start(currentTime);

        var trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");
        var shouldLog = !_suspended;
        var match = await IsDnsSuffixPresentAsync(trustedDnsSuffix, shouldLog).ConfigureAwait(false);
        if (match)
        {
            // Events fire only on transitions. Repeated matches while already suspended do
            // nothing.
            if (_suspended)
            {
                return;
            }
            Log.Info("Running on a trusted network. Suspending.");
            // Suspend handlers are awaited before the flag is set.
            await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(false);
            _suspended = true;
        }
        else if (_suspended)
        {
            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }

    private async Task<bool> IsDnsSuffixPresentAsync(string? trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            var filteredDnsSuffixes = await _systemInformationProvider.GetFilteredDnsSuffixesAsync().ConfigureAwait(false);
            return filteredDnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception ex)
        {
            var errorMessage = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {ex.Message}";
            // _loggedErrorMessage is static and shared by all instances. Only a message that
            // differs from the last warned one is logged at Warn; for example, errors A, A, B, A
            // are logged as Warn, Debug, Warn, Warn.
            if (errorMessage != _loggedErrorMessage)
            {
                _loggedErrorMessage = errorMessage;
                Log.Warn(errorMessage);
            }
            else
            {
                Log.Debug(errorMessage);
            }
        }
        return false;
    }

    /// <summary>
    /// Runs on every OS address-change notification. It resets the timer to its default and then
    /// calls ExtendInterval(3).
    /// </summary>
    private void ResetTimer()
    {
        _checkDeviceNetworkRetryTimer.ResetToDefault();
        _checkDeviceNetworkRetryTimer.ExtendInterval(3);
    }

    public void Dispose()
    {
        // The subscription is null when InitializeAsync never ran.
        _networkChangeSubscription?.Dispose();
    }

    private readonly ITokenProvider _tokenProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;

    private readonly RetryTimer _checkDeviceNetworkRetryTimer;
    /// <summary>
    /// Set only by ProcessAsync. It tracks whether OnSuspendAsync has been raised without a later
    /// OnResume.
    /// </summary>
    private bool _suspended = false;

    private HashSet<(string NormalizedDescription, string Address)>? _adapterIps = null;
    private static string _loggedErrorMessage = string.Empty;
    // How often to check for network change via IP address or DNS Suffix.
    private const int NetworkCheckFrequency = 30;
    private NetworkChangeSubscription? _networkChangeSubscription = null;
}

/// <summary>
/// Default bodies do nothing, so an implementer only has to declare the events and Dispose, as
/// NullDeviceNetworkLogic does.
/// </summary>
public interface IDeviceNetworkLogic : IDisposable
{
    /// <summary>
    /// A remedy to stop deploy requests for network component if network is suspended
    /// </summary>
    event Func<Task>? OnSuspendAsync;
    /// <summary>
    /// A remedy to reset state machine on resumption of the network
    /// </summary>
    event Resume? OnResume;
    /// <summary>
    /// A remedy to disconnect all tunnels if the device's IP address changes
    /// </summary>
    event IpAddressChange? OnIpAddressChange;

    Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Review the trusted network & IP status for network change and decide if dnsproxy should be suspended
    /// </summary>
    Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    // Reset the trusted network & IP check back to default timeout to quickly discover a resume scenario
    void ResetTimeout(int? addSeconds = null)
    {
    }
}

public class NetworkChangeSubscription : INetworkChangeSubscription
{
    public NetworkChangeSubscription(Action onChangeReset)
    {
        // The lambda is kept in a field so Dispose can remove the same delegate instance; sender
        // and args are ignored.
        _handler = (sender, args) => onChangeReset();
        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            // Set only after the handler was added, so Dispose skips removal when subscribing
            // failed.
            _subscribed = true;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn("Failed to add network address change listener: " + ex.GetMessage());
        }
    }

	public void Dispose()
    {
        if (!_subscribed)
        {
            return;
        }
        try
        {
		    NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn("Failed to remove network address change listener: " + ex.GetMessage());
        }
	}

	private readonly NetworkAddressChangedEventHandler _handler;
    private readonly bool _subscribed;
}

// Used to satisfy consumers (such as the IPC API that returns a list of all components) that don't care about the implementation details
public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    /// <summary>
    /// Declared only to satisfy the interface; nothing here raises them.
    /// </summary>
    public event Func<Task>? OnSuspendAsync;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public void Dispose()
    {
    }
}
