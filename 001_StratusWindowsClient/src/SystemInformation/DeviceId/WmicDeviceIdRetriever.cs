/*
 * Takes the device id from the uuid property of Win32_ComputerSystemProduct, trimmed, and caches
 * it once it is non-empty.
 */
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

public class WmicDeviceIdRetriever : IDeviceIdRetriever
{
	private string? _deviceId;

	public string? RetrieveDeviceId()
	{
		if (string.IsNullOrEmpty(_deviceId))
		{
			_deviceId = WMIHandler.GetWMIInfo("Win32_ComputerSystemProduct", "uuid", null)?.Trim();
		}

		// An all-F UUID is rejected along with an empty one.
		return string.IsNullOrEmpty(_deviceId) || _deviceId == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF" ? null : _deviceId;
	}
}
