/*
 * Builds gateway logic for one gateway of a site, which may return null, and counts a site's
 * gateways.
 */
using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogicFactory
    {
        IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);
        int GetNumberOfGateways(string siteId);
    }
}
