/*
 * Converts an entitlement token and an SPA configuration into a Site. It copies the site name, the
 * allocated IPv4 and IPv6 addresses, the routing flag and the route lists, and maps the token's
 * gateway and connection broker entries to the gateway component's types.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using ConnectionBroker = Shared.Client.Logic.Components.Gateway.Types.ConnectionBroker;
using Gateway = Shared.Client.Logic.Components.Gateway.Types.Gateway;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            var name = entitlementToken.SiteInfo.Name;

            // Missing route lists become empty lists, so Site never receives null for them.
            var routes = entitlementToken.SiteInfo.Routes ??  new List<string>();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new List<string>();

            var assignedIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
            var ipv6 = entitlementToken.TokenInfo.AllocatedIpv6;

            // Gateways and ConnectionBrokers have no null guard, so a null list makes Select
            // throw. The protocol is passed as the enum value's name in lower case.
            var gatewayInfos = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => new Gateway(gatewayInfo.Name,
                                                                             gatewayInfo.Host,
                                                                             gatewayInfo.VpnProtocol.ToString().ToLower(),
                                                                             gatewayInfo.Weight))
                                               .ToList();

            var brokersInfo = entitlementToken.SiteInfo.ConnectionBrokers.Select(broker =>
                                                                                     new ConnectionBroker(broker.Name,
                                                                                         broker.Host))
                                              .ToList();

            // The argument order follows the Site constructor: addresses come before gateways and
            // brokers, and the routing flag comes before the route lists.
            return new Site(name, assignedIpv4, ipv6, gatewayInfos, brokersInfo,
                entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
        }
    }
}
