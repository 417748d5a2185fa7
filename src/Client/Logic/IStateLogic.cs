/*
 * Contract for preparing an internal state and later discarding it.
 */
namespace Shared.Client.Logic;

public interface IStateLogic
{
    Task PrepareStateAsync(IInternalState internalState);

    void DiscardState(IInternalState internalState);
}
