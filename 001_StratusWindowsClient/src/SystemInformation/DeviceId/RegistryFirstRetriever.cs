/*
 * Combines three device-id sources and returns the first non-null id.
 */
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

public class RegistryFirstRetriever : IDeviceIdRetriever
{
    private readonly IDeviceIdRetriever _registryRetriever = new RegistryDeviceIdRetriever();
    private readonly IDeviceIdRetriever _wmicRetriever = new WmicDeviceIdRetriever();
    private readonly IDeviceIdRetriever _machineGuidRetriever = new MachineGuidRetriever();

    public string? RetrieveDeviceId()
    {
        // The order sets priority: the stored registry id, then the WMI product UUID, then the
        // machine GUID. A later source is queried only when the earlier ones return null, and the
        // result is null if all three do.
        return _registryRetriever.RetrieveDeviceId() ?? _wmicRetriever.RetrieveDeviceId() ?? _machineGuidRetriever.RetrieveDeviceId();
    }
}
