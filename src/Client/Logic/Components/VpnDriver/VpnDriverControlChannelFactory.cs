using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Opens sites' control channels through one VPN driver; each site gets a new channel.
/// </summary>
public class VpnDriverControlChannelFactory : ITextMessageCommunicationFactory
{
    private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;

    public VpnDriverControlChannelFactory(IVpnDriverControlChannelCommunication vpnDriverCommunication)
    {
        _vpnDriverCommunication = vpnDriverCommunication;
    }

    public ITextMessageCommunication Create(string siteId)
    {
        return new VpnDriverControlChannel(_vpnDriverCommunication, siteId);
    }
}
