using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A session moves Idle, LoggingIn, LoggedIn, Disconnecting, and back to LoggingIn.
/// </summary>
public abstract class SessionLogicState : InternalState<SessionLogic>
{
    protected SessionLogicState(SessionLogic logic, ConnectionStatus connectionStatus) : base(logic)
    {
        ConnectionStatus = connectionStatus;
    }

    public ConnectionStatus ConnectionStatus { get; set; }
}
