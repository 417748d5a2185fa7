using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Login logic runs until it reports finished. A logout requested meanwhile is refused here: the
/// logout flag and message still reach the login logic.
/// </summary>
internal class LoggingInState : SessionLogicState
{
    public LoggingInState(SessionLogic logic) : base(logic, ConnectionStatus.Idle)
    {
    }

    protected override bool IsValidTransition(IInternalState newState) => newState is LoggedInState;

    public override async Task ProcessAsync(Time currentTime) => await Logic.ProcessLoggingInAsync(currentTime);

    public override string ToString() => "logging in";
}
