/*
 * Base for the states of an IStateLogic owner, where each subclass decides which next states it
 * accepts. After that check passes, DoTransitionAsync has the owner discard this state and then
 * prepare the new one, and it returns whether the switch was allowed.
 */
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic
{
    public abstract class InternalState<T> : IInternalState where T : IStateLogic
    {
        protected readonly T Logic;

        public abstract Task ProcessAsync(Time currentTime);
        protected abstract bool IsValidTransition(IInternalState newState);

        internal InternalState(T logic)
        {
            Logic = logic;
        }

        public async Task<bool> DoTransitionAsync(IInternalState newState)
        {
            if (!IsValidTransition(newState))
            {
                // On false the owner's discard and prepare steps are skipped entirely.
                return false;
            }

            await Logic.DiscardStateAsync(this).ConfigureAwait(false);
            await Logic.PrepareStateAsync(newState);
            return true;
        }
    }
}
