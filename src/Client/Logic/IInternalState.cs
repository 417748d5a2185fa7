/*
 * State contract: process at a given time, or transition to another state.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic;

public interface IInternalState
{
    Task<bool> DoTransitionAsync(IInternalState newState);

    Task ProcessAsync(Time currentTime);
}
