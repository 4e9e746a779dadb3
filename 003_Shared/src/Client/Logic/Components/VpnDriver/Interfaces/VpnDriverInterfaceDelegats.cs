/*
 * VPN driver callback types: communication status, connection flag, unsigned idle seconds, sites
 * with IPv4 and IPv6 strings, and errors with code and message.
 */
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

public delegate void ConnectionChangedDelegate(bool connected);

public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);

public delegate void ErrorDelegate(VpnErrorCode code, string message);
