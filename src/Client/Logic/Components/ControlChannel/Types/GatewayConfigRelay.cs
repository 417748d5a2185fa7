namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// An updated list of a site's gateways, relayed by its gateway.
/// </summary>
public class GatewayConfigRelay
{
    public List<Gateway.Types.Gateway> Gateways { get; }

    public GatewayConfigRelay(List<Gateway.Types.Gateway> gateways)
    {
        Gateways = gateways;
    }
}
