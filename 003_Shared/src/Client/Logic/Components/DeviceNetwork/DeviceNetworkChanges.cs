/*
 * Parameterless callback types for IP address changes and resume events.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

public delegate void IpAddressChange();
public delegate void Resume();
