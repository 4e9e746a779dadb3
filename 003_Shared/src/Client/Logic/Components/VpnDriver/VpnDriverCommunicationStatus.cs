/*
 * Two driver link states; Disconnected is zero, the default.
 */
namespace Shared.Client.Logic.Components.VpnDriver;

public enum VpnDriverCommunicationStatus
{
    Disconnected,
    Connected
}
