/*
 * Contract for obtaining a device identifier as a string.
 */
namespace Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces
{
    public interface IDeviceIdRetriever
    {
        string RetrieveDeviceId();
    }
}
