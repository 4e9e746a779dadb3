/*
 * Mutable holder for device id, machine name and platform label.
 */
namespace Shared.Client.DeviceClaims.Interfaces;

public class DeviceInfo
{
    public string? DeviceId;
    public string MachineName;
    public string Platform;
}
