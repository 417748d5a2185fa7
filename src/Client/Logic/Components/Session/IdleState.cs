/*
 * Starting state of a session. Processing does nothing and the status stays Idle; the only move it
 * accepts is to LoggingInState.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A new session, before login logic exists.
/// </summary>
internal class IdleState : SessionLogicState
{
    public IdleState(SessionLogic logic) : base(logic, ConnectionStatus.Idle)
    {
    }

    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;

    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    public override string ToString() => "idle";
}
