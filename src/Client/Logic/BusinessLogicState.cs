/*
 * Defines the three states of the business loop and their transition table: idle may move to any
 * state, setup only to profile, and profile only to setup. Each non-idle state hands its per-pass
 * work back to the owning BusinessLogic.
 */
using Shared.Base.Types;
using Shared.Extensions;

namespace Shared.Client.Logic;

public abstract class BusinessLogicState : InternalState<BusinessLogic>
{
    protected BusinessLogicState(BusinessLogic logic) : base(logic)
    {
    }
}

internal class IdleState : BusinessLogicState
{
    public IdleState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    /// <summary>
    /// Accepting every target lets both WaitForReady and the queued ready event leave idle.
    /// </summary>
    protected override bool IsValidTransition(IInternalState newState) => true;

    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    public override string ToString() => "idle";
}

internal class SetupState : BusinessLogicState
{
    public SetupState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    /// <summary>
    /// A same-state request such as setup to setup is refused, so queuing setup while in setup does
    /// nothing.
    /// </summary>
    protected override bool IsValidTransition(IInternalState newState) =>
        newState is ProfileState;

    public override async Task ProcessAsync(Time currentTime) =>
        await Logic.ProcessSetupAsync(currentTime);

    public override string ToString() => "setup";
}

internal class ProfileState : BusinessLogicState
{
    public ProfileState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    protected override bool IsValidTransition(IInternalState newState) =>
        newState is SetupState;

    public override async Task ProcessAsync(Time currentTime) =>
        await Logic.ProcessProfileAsync(currentTime);

    public override string ToString() => "profile";
}
