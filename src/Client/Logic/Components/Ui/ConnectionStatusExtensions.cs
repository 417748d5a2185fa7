/*
 * Extension methods that group connection states into connected, logged-in and disconnected
 * checks.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public static class ConnectionStatusExtensions
    {
        public static bool IsConnected(this ConnectionStatus connectionStatus)
        {
            // Reconnecting and waiting for a device still count as connected.
            return connectionStatus switch
            {
                ConnectionStatus.Connected => true,
                ConnectionStatus.Reconnecting => true,
                ConnectionStatus.ConnectedWaitingForDevice => true,
                _ => false
            };
        }
        
        public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
        {
            // Logged in means any connected state, or Connecting.
            return connectionStatus.IsConnected() || connectionStatus == ConnectionStatus.Connecting;
        }

        public static bool IsDisconnected(this ConnectionStatus connectionStatus)
        {
            // Only Idle and Disconnecting count; other values give false here.
            return connectionStatus switch
            {
                ConnectionStatus.Idle => true,
                ConnectionStatus.Disconnecting => true,
                _ => false
            };
        }
    }
}
