using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Signed in: the connected sub-logic runs. Connecting while sites or the VPN driver are still
/// working, Connected once they are idle, Reconnecting when work resumes after that. Connecting
/// lasts at most the connecting timeout; after it the session counts as connected and waiting for
/// the device.
/// </summary>
internal class LoggedInState : SessionLogicState
{
    private readonly int _connectingStatusTimeoutSeconds;
    private double? _connectingSinceSeconds;

    public LoggedInState(SessionLogic logic, int connectingStatusTimeoutSeconds) : base(logic, ConnectionStatus.Connecting)
    {
        _connectingStatusTimeoutSeconds = connectingStatusTimeoutSeconds;
    }

    protected override bool IsValidTransition(IInternalState newState) => newState is DisconnectingState;

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSubLogicAsync(currentTime);

        if (Logic.IsSuspended)
        {
            return;
        }

        var newStatus = NextStatus(currentTime);
        if (newStatus == ConnectionStatus)
        {
            return;
        }

        ConnectionStatus = newStatus;
        Logic.HandleConnectionStatusChanged();
    }

    private ConnectionStatus NextStatus(Time currentTime)
    {
        if (Logic.Status == LogicStatus.Idle)
        {
            _connectingSinceSeconds = null;
            return ConnectionStatus.Connected;
        }

        if (ConnectionStatus is ConnectionStatus.Connected or ConnectionStatus.Reconnecting)
        {
            return ConnectionStatus.Reconnecting;
        }

        _connectingSinceSeconds ??= currentTime.Seconds;
        return currentTime.Seconds - _connectingSinceSeconds > _connectingStatusTimeoutSeconds
            ? ConnectionStatus.ConnectedWaitingForDevice
            : ConnectionStatus.Connecting;
    }

    public override string ToString() => "logged in";
}
