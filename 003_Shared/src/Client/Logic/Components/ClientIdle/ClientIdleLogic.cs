using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Logic to evaluate the desktop user's idle time and trigger session idle timeout per session accordingly
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    private readonly ISystemInformationProvider _systemInformationProvider;

    // It is not guaranteed that the callback is called in the desired time interval. With a changed system time, e.g.
    // DST, the callback may be delayed (and then be called twice at the same time). To ensure that the callback is
    // executed at the desired time interval, a retry timer is used.
    private readonly RetryTimer _idleRetryTimer = new((TimePassed)5.0, RetryTimer.TimerState.Running);

    public ClientIdleLogic(ISystemInformationProvider systemInformationProvider)
    {
        _systemInformationProvider = systemInformationProvider;

        // Set to reset system idle time to 0
        // Settings it through the provider, so it gets propagated correctly
        systemInformationProvider.SystemIdleTime = 0;
    }

    /// <summary>
    /// Returns at once until the retry timer is due; then every session is evaluated in order with
    /// the same idle value.
    /// </summary>
    public async Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        if (!_idleRetryTimer.IsDue(currentTime))
        {
            return;
        }

        var userIdleTime = _systemInformationProvider.SystemIdleTime;

        foreach (var sessionLogic in sessionLogics)
        {
            // Sequential awaits: one slow session delays the rest, and an exception stops those
            // after it.
            await sessionLogic.EvaluateIdleTimeoutAsync(userIdleTime, currentTime);
        }
    }
}
