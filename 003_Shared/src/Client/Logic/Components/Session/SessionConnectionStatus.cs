using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Connection status values that describe a session as a whole.
/// </summary>
public static class SessionConnectionStatus
{
    /// <summary>
    /// A session that is neither signed in nor signing in; any other status marks a session that
    /// is not the selected one as suspended.
    /// </summary>
    public const ConnectionStatus Available = ConnectionStatus.Idle;
}
