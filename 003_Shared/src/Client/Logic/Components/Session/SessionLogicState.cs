/*
 * Defines the session states SessionLogic moves through, each reporting a ConnectionStatus and
 * allowing only certain successors. The allowed moves are idle to logging in, logging in to logged
 * in, logged in to a new logged-in state or disconnecting, and disconnecting to idle or logging
 * in. Each ProcessAsync forwards the polling tick to SessionLogic. Only LoggedInState keeps its
 * own data, deriving the status from connected sites, suspension and a connecting timeout.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Session;

public abstract class SessionLogicState : InternalState<SessionLogic>
{
    internal SessionLogicState(SessionLogic logic, ConnectionStatus connectionStatus = ConnectionStatus.Idle)
        : base(logic)
    {
        ConnectionStatus = connectionStatus;
    }

    /// <summary>
    /// Fixed by each constructor. Only LoggedInState changes it afterwards, and only when the
    /// derived status changes.
    /// </summary>
    public ConnectionStatus ConnectionStatus { get; set; }
}

internal class SessionIdleState(SessionLogic sessionLogic)
    : SessionLogicState(sessionLogic, ConnectionStatus.Idle)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;

    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    public override string ToString()
    {
        return "idle";
    }
}

internal class LoggingInState(SessionLogic sessionLogic) : SessionLogicState(sessionLogic, ConnectionStatus.Idle)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggedInState;

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessLoggingInAsync(currentTime);
    }

    public override string ToString()
    {
        return "loggingin";
    }
}

internal class LoggedInState : SessionLogicState
{
    /// <summary>
    /// Starts running with connectingTimeout. It is restarted when a connection drops or a
    /// suspension ends, and reset once all sites connect.
    /// </summary>
    private readonly RetryTimer _connectingRetryTimer;
    private ConnectionStatus _prevConnectedSitesStatus;
    private bool _prevSuspended;

    public LoggedInState(SessionLogic sessionLogic, int connectingTimeout) : base(sessionLogic, ConnectionStatus.Connecting)
    {
        _connectingRetryTimer = new RetryTimer(connectingTimeout, RetryTimer.TimerState.Running);
        _prevConnectedSitesStatus = ConnectionStatus.Connecting;
    }

    protected override bool IsValidTransition(IInternalState newState) => newState is LoggedInState or DisconnectingState;

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSubLogicAsync(currentTime);
        // Keeps the previous status when no branch below applies.
        var connectionStatus = _prevConnectedSitesStatus;
        SessionLogic.ConnectedSitesStatus? connectedSitesStatus = Logic.GetConnectedSites();
        if (Logic.Status == LogicStatus.Idle && connectedSitesStatus is SessionLogic.ConnectedSitesStatus.All)
        {
            connectionStatus = ConnectionStatus.Connected;
            _connectingRetryTimer.ResetToDefault();
        }
        else if (!Logic.IsSuspended && (_prevConnectedSitesStatus == ConnectionStatus.Connected || _prevSuspended))
        {
            connectionStatus = ConnectionStatus.Connecting;
            _connectingRetryTimer.Start(currentTime);
        }
        else if (_connectingRetryTimer.IsDue(currentTime) || Logic.IsSuspended)
        {
            _connectingRetryTimer.State = RetryTimer.TimerState.Due;
            connectionStatus = connectedSitesStatus is SessionLogic.ConnectedSitesStatus.None ? ConnectionStatus.Disconnected : ConnectionStatus.Connecting;
        }

        // Telemetry and the change handler fire only on a transition, not on every tick.
        if (connectionStatus != _prevConnectedSitesStatus)
        {
            ConnectionStatus = connectionStatus;
            Logic.CompleteSigninTelemetryForConnectionStatus(connectionStatus);
            Logic.HandleConnectionStatusChanged();
        }

        _prevConnectedSitesStatus = connectionStatus;
        _prevSuspended = Logic.IsSuspended;
    }

    public override string ToString()
    {
        return "loggedin";
    }
}

internal class DisconnectingState : SessionLogicState
{
    public DisconnectingState(SessionLogic sessionLogic) :
        base(sessionLogic, ConnectionStatus.Disconnecting)
    { }

    protected override bool IsValidTransition(IInternalState newState) => newState is SessionIdleState or LoggingInState;

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessDisconnectingAsync();
        await Task.CompletedTask;
    }

    public override string ToString()
    {
        return "disconnecting";
    }
}
