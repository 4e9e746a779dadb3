namespace Shared.Client.Logic;

/// <summary>
/// Lets a session take part in state transitions: prepare first, then discard if the transition is
/// rejected.
/// </summary>
public interface IStateLogic
{
    /// <summary>
    /// Prepare if necessary a transition to a new state. This call will take care of changing the session's current state but will not prepare the new state.
    /// </summary>
    /// <param name="newState">The new state being transitioned to</param>
    Task PrepareStateAsync(IInternalState newState);
    
    /// <summary>
    /// There are cases when a transition has been initiated (by calling <see cref="PrepareStateAsync"/>, but further checks invalidated that transition.
    /// It's an opportunity for the state logic to re-establish the state it was in if necessary.
    /// </summary>
    /// <param name="discardState">The state that was discarded</param>
    Task DiscardStateAsync(IInternalState discardState);
}
