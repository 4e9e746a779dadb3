/*
 * One async step taking the current time and a session-logic list.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

public interface IClientIdleLogic
{
    Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics);
}
