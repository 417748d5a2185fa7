using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    /// Carries the gateways' control-channel messages, keyed by site, through a VPN driver.
    /// </summary>
    public interface IVpnDriverControlChannelCommunication
    {
        bool Connected { get; }
        event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        event ConnectionChangedDelegate OnConnectionChanged;
        void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
    }
}
