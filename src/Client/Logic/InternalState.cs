/*
 * Base for states that validate a requested move and, when it is allowed, tell the owning logic to
 * discard the current state and prepare the new one, returning whether the move happened.
 */
using Shared.Base.Types;
using Shared.Extensions;

namespace Shared.Client.Logic;

public abstract class InternalState<T> : IInternalState where T : IStateLogic
{
    protected readonly T Logic;

    internal InternalState(T logic)
    {
        Logic = logic;
    }

    public async Task<bool> DoTransitionAsync(IInternalState newState)
    {
        if (!IsValidTransition(newState))
        {
            return false;
        }

        // The logic replaces its current state only after this returns true.
        Logic.DiscardState(this);
        await Logic.PrepareStateAsync(newState);

        return true;
    }

    public abstract Task ProcessAsync(Time currentTime);

    protected abstract bool IsValidTransition(IInternalState newState);
}
