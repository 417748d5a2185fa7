using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Everything deployed to the VPN driver: the sites plus the VPN client certificate (PKCS#12,
    /// base64) and the CA that the tunnels use. Serialized whole as the "deploy" parameters.
    /// </summary>
    public class SiteConfig
    {
        private const int DefaultGatewayPort = 443;

        [JsonPropertyName("sites")] public List<Site> Sites { get; }
        [JsonPropertyName("client-certificate")] public string ClientCertificateP12 { get; }
        [JsonPropertyName("ca-certificate")] public string CaCert { get; }
        /// <summary>
        /// DNS and the policy's PAC URL from the tokens; only a proxy deployment takes them.
        /// </summary>
        [JsonIgnore] public List<string>? DnsServers { get; init; }
        [JsonIgnore] public List<string>? SearchDomains { get; init; }
        [JsonIgnore] public string? ProxyAutoConfigUrl { get; init; }
        [JsonIgnore] public bool ProxyAutoConfigUrlPersist { get; init; }

        public SiteConfig(List<Site> sites, string clientCertificateP12, string caCert)
        {
            Sites = sites;
            ClientCertificateP12 = clientCertificateP12;
            CaCert = caCert;
        }

        public VpnDeployment ConvertToVpnDeployment()
        {
            return new VpnDeployment
            {
                Sites = Sites.Select(site => new VpnSite
                {
                    Name = site.Name,
                    Ip4 = site.AllocatedIpv4,
                    Ip6 = site.AllocatedIpv6,
                    Routes = site.Routes,
                    ExcludedRoutes = site.ExcludedRoutes,
                    Gateways = site.Gateways.Select(ConvertToVpnGateway).ToList(),
                    SpaConfigWithMode = site.SpaConfigWithMode,
                    EntitlementBasedRouting = site.EntitlementBasedRouting
                }).ToList(),
                DnsServers = DnsServers,
                SearchDomains = SearchDomains,
                ProxyAutoConfigUrl = ProxyAutoConfigUrl,
                ProxyAutoConfigUrlPersist = ProxyAutoConfigUrlPersist
            };
        }

        /// <summary>
        /// The gateway address is "host" or "host:port"; without a port the default one is used.
        /// </summary>
        private static VpnGateway ConvertToVpnGateway(Gateway.Types.Gateway gateway)
        {
            var hostname = gateway.Address;
            var port = DefaultGatewayPort;
            var separator = hostname.LastIndexOf(':');
            if (separator > 0 && hostname.IndexOf(':') == separator &&
                int.TryParse(hostname[(separator + 1)..], out var parsedPort))
            {
                port = parsedPort;
                hostname = hostname[..separator];
            }

            return new VpnGateway
            {
                Id = gateway.Id,
                Hostname = hostname,
                Port = port,
                Protocol = gateway.Protocol,
                Weight = gateway.Weight
            };
        }

        public override string ToString()
        {
            return $"Sites: [{string.Join(", ", Sites.Select(site => site.Name))}]";
        }
    }
}
