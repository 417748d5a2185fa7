/*
 * Site record serialized to the VPN driver under kebab-case JSON names. The deployed values are
 * get-only and set once by the constructor, while the three JsonIgnore members are settable so the
 * UI model can update them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// A site as built from its entitlement token and deployed to the VPN driver. Description,
    /// EntitlementCount and State (a SiteStatus text) are for the UI only and are not deployed.
    /// </summary>
    public class Site
    {
        /// <summary>
        /// SitesLogic looks up gateway logics by this Name, so a site shows as connected only when
        /// the driver's status reports the same name.
        /// </summary>
        [JsonPropertyName("name")] public string Name { get; }
        [JsonPropertyName("ipv4")] public string? AllocatedIpv4 { get; }
        [JsonPropertyName("ipv6")] public string? AllocatedIpv6 { get; }
        [JsonPropertyName("gateways")] public List<Gateway.Types.Gateway> Gateways { get; }
        [JsonPropertyName("connection-brokers")] public List<Gateway.Types.ConnectionBroker> ConnectionBrokers { get; }
        [JsonPropertyName("entitlement-based-routing")] public bool EntitlementBasedRouting { get; }
        [JsonPropertyName("routes")] public List<string> Routes { get; }
        [JsonPropertyName("excluded-routes")] public List<string> ExcludedRoutes { get; }
        [JsonPropertyName("spa")] public SpaConfigWithMode? SpaConfigWithMode { get; }

        [JsonIgnore] public string? Description { get; set; }
        [JsonIgnore] public int EntitlementCount { get; set; }
        /// <summary>
        /// State starts as SiteStatus.Disconnected, so SessionDetailsHandler.UpdateSites counts a
        /// site as unreachable until its State is set to Up.
        /// </summary>
        [JsonIgnore] public string State { get; set; } = SiteStatus.Disconnected;

        public Site(string name, string? allocatedIpv4, string? allocatedIpv6, List<Gateway.Types.Gateway> gateways,
            List<Gateway.Types.ConnectionBroker> connectionBrokers, bool entitlementBasedRouting, List<string> routes,
            List<string> excludedRoutes, SpaConfigWithMode? spaConfigWithMode)
        {
            Name = name;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            Gateways = gateways;
            ConnectionBrokers = connectionBrokers;
            EntitlementBasedRouting = entitlementBasedRouting;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
        }

        public override string ToString()
        {
            // Lists only the name and the gateways, joined by semicolons, using each Gateway's own
            // ToString.
            return $"Name: {Name}, Gateways: [{string.Join("; ", Gateways)}]";
        }
    }
}
