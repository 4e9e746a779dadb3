/*
 * Reads the "deviceId" string under a LocalMachine software key and returns it only if it parses
 * as a GUID.
 */
using Microsoft.Win32;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

public class RegistryDeviceIdRetriever : IDeviceIdRetriever
{
    private const string DeviceIdRegistryKey = "deviceId";

    public string? RetrieveDeviceId()
    {
        string? deviceId = null;
        RegistryManager registryManager = new(RegistryHive.LocalMachine, RegistryView.Default, @"Software\\EvsaTix\\Lite");

        string? storedDeviceId = registryManager.ReadString(DeviceIdRegistryKey);

        if (string.IsNullOrEmpty(storedDeviceId))
        {
            return null;
        }

        // Parsing normalises the format, so a braced or upper-case value comes back in lower-case
        // hyphenated form, and a value that fails to parse yields null.
        if (Guid.TryParse(storedDeviceId, out Guid parseResult))
        {
            deviceId = parseResult.ToString();
        }


        return string.IsNullOrEmpty(deviceId) ? null : deviceId;
    }
}
