namespace Shared.Client.Logic.Components.Ui;

public static class ConnectionStatusExtensions
{
    /// <summary>
    /// Waiting for the other side and restricted sessions both count as connected.
    /// </summary>
    public static bool IsConnected(this ConnectionStatus connectionStatus)
    {
        return connectionStatus
            is ConnectionStatus.WaitingOppositeSide
            or ConnectionStatus.Connected
            or ConnectionStatus.Restricted;
    }

    public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
    {
        // Connecting also counts as logged in, even though it is not connected.
        return connectionStatus.IsConnected() || connectionStatus == ConnectionStatus.Connecting;
    }

    public static bool IsDisconnected(this ConnectionStatus connectionStatus)
    {
        // Idle (no session, or one waiting for its sign-in) and Disconnecting count as disconnected.
        // Connecting is neither connected nor disconnected.
        return connectionStatus is ConnectionStatus.Idle or ConnectionStatus.Disconnected or ConnectionStatus.Disconnecting;
    }
}
