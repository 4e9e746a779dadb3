using Shared.Base.Types;

namespace Shared.Client.Logic;

/// <summary>
/// Define the logic of processing claims coming events within a session.
/// To transition within states abstract methods from <see cref="IStateLogic"/> are used.
/// </summary>
public interface IInternalState
{
    /// <summary>
    /// Transition to a new state. In most cases this will be a <see cref="IStateLogic"/> interface method provided
    /// with this new state.
    /// </summary>
    /// <param name="newState">The state to transition to</param>
    /// <returns>True if the transition was done, false otherwise</returns>
    Task<bool> DoTransitionAsync(IInternalState newState);

    /// <summary>
    /// Processes things of interest in this state. Usually used in IdleState and SuspendedState to check for new claims or login states.
    /// </summary>
    /// <param name="currentTime">The elapsed time since system startup</param>
    Task ProcessAsync(Time currentTime);
}
