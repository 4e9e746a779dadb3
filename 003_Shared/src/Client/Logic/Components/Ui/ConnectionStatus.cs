/*
 * Eleven UI connection states; Idle is first and thus the default.
 */
namespace Shared.Client.Logic.Components.Ui;

public enum ConnectionStatus
{
    Idle,
    Connecting,
    PartiallyConnected,
    NoneConnected,
    Connected,
    Disconnecting,
    Disconnected,
    LoggedIn,
    PendingConnect,
    Restricted,
    WaitingOppositeSide
}
