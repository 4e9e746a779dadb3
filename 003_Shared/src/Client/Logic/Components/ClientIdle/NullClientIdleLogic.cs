using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// No-operation logic to evaluate the desktop user's idle time
/// </summary>
public class NullClientIdleLogic : IClientIdleLogic
{
    /// <summary>
    /// Never evaluates idle time, so sessions never reach an idle timeout through it.
    /// </summary>
    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        return Task.CompletedTask;
    }
}
