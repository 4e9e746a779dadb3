/*
 * Reads the machine GUID from the 64-bit registry view and caches it, but an empty or missing
 * value is not cached, so the next call reads the registry again and null is returned.
 */
using Microsoft.Win32;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

public class MachineGuidRetriever : IDeviceIdRetriever
{
	private string? _deviceId;

	public string? RetrieveDeviceId()
	{
		if (string.IsNullOrEmpty(_deviceId))
		{
			_deviceId = RegistryManager.ReadRegValue(RegistryQueries.RegistryMachineGuid, RegistryView.Registry64);
		}

		return string.IsNullOrEmpty(_deviceId) ? null : _deviceId;
	}
}
