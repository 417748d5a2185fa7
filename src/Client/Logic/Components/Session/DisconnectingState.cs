/*
 * Session state for signing out. Each processing pass hands the disconnect work to the session
 * logic, and the only move it accepts is back to LoggingInState.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Signs out and returns to logging in.
/// </summary>
internal class DisconnectingState : SessionLogicState
{
    public DisconnectingState(SessionLogic logic) : base(logic, ConnectionStatus.Disconnecting)
    {
    }

    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;

    public override async Task ProcessAsync(Time currentTime) => await Logic.ProcessDisconnectingAsync();

    public override string ToString() => "disconnecting";
}
