namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// Idle must stay 0: it is what the UI sees when no session exists.
/// </summary>
public enum ConnectionStatus
{
    Idle = 0,
    Connecting,
    Connected,
    Reconnecting,
    ConnectedWaitingForDevice,
    Disconnecting
}
