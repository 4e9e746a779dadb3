/*
 * Implements IDeviceIdRetriever by always returning null, so it never supplies a device id.
 */
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

public class NullDeviceIdRetriever : IDeviceIdRetriever
{
	public string RetrieveDeviceId() => null!;
}
