/*
 * Supplies the device's filtered network interfaces and its DNS suffixes.
 */
using System.Net.NetworkInformation;

namespace Shared.DeviceNetwork;

public interface INetworkInformationProvider
{
    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();
    IEnumerable<string> GetDnsSuffixes();
}
