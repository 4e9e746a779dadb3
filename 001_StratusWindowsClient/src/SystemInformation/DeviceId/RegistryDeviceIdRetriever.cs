using Microsoft.Win32;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

public class RegistryDeviceIdRetriever : IDeviceIdRetriever
{
    private const string DeviceIdRegistryKey = "deviceId";

    /// <summary>
    /// Gives an ID only when the stored value parses as a GUID. It is returned in Guid.ToString()
    /// form, so a braced or upper-case entry comes back lower-case without braces.
    /// </summary>
    public string? RetrieveDeviceId()
    {
        string? deviceId = null;
        RegistryManager registryManagerLiteCorp = new(RegistryHive.LocalMachine, RegistryView.Default, @"Software\\EvsaTix\\Lite");

        string? gettingDeviceId = registryManagerLiteCorp.ReadString(DeviceIdRegistryKey);

        if (string.IsNullOrEmpty(gettingDeviceId))
        {
            return null;
        }

        if (Guid.TryParse(gettingDeviceId, out Guid parseResult))
        {
            deviceId = parseResult.ToString();
        }


        return string.IsNullOrEmpty(deviceId) ? null : deviceId;
    }
}
