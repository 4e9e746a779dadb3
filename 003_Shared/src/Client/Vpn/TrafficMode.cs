/*
 * Enumerates the VPN traffic modes; None is the zero default.
 */
namespace Shared.Client.Vpn;

public enum TrafficMode
{
    None,
    Direct,
    Relay,
    DirectNatTraversal
}
