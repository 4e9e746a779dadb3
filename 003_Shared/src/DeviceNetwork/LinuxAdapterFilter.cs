/*
 * Linux filter: names starting with "tun" count as the app's own, and those, plus names starting
 * with "docker" or "br-", are excluded.
 */
namespace Shared.DeviceNetwork;

public class LinuxAdapterFilter : IAdapterFilter
{
    public bool Exclude(string adapterName)
    {
        return IsOwnAdapter(adapterName) ||
               adapterName.StartsWith("docker") ||
               adapterName.StartsWith("br-");
    }

    public bool IsOwnAdapter(string adapterName)
    {
        return adapterName.StartsWith("tun");
    }
}
