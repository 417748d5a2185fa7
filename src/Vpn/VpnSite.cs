/*
 * Describes one deployed site under fixed JSON names: its name, optional IPv4 and IPv6 addresses,
 * routes to include and exclude, gateways, a SpaConfigWithMode value and an entitlement routing
 * flag.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn
{
    /// <summary>
    /// A site to deploy. Routes are "address/bits", IPv4 or IPv6.
    /// </summary>
    public class VpnSite
    {
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonPropertyName("Ip4")]
        public string? Ip4 { get; set; }

        [JsonPropertyName("Ip6")]
        public string? Ip6 { get; set; }

        /// <summary>
        /// Lists start empty rather than null, so a site built in code or read from JSON without
        /// them can be iterated at once.
        /// </summary>
        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; } = new List<string>();

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; } = new List<string>();

        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; } = new List<VpnGateway>();

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode? SpaConfigWithMode { get; set; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
    }
}
