using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

public class RegistryFirstRetriever : IDeviceIdRetriever
{
    private readonly IDeviceIdRetriever _retriever = new RegistryDeviceIdRetriever();
    private readonly IDeviceIdRetriever _retriever2 = new WmicDeviceIdRetriever();
    private readonly IDeviceIdRetriever _retriever3 = new MachineGuidRetriever();

    public string? RetrieveDeviceId()
    {
        // The first non-null ID wins, in order: stored registry ID, then WMI product UUID, then
        // MachineGuid. Later sources are queried only when the earlier ones give null.
        return _retriever.RetrieveDeviceId() ?? _retriever2.RetrieveDeviceId() ?? _retriever3.RetrieveDeviceId();
    }
}
