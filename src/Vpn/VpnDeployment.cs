using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Vpn
{
    /// <summary>
    /// Everything a proxy device deploys: the sites, DNS and the policy's PAC URL. Two
    /// deployments are equal when their JSON is.
    /// </summary>
    public class VpnDeployment
    {
        [JsonPropertyName("Sites")]
        public List<VpnSite> Sites { get; set; } = new List<VpnSite>();

        [JsonPropertyName("DnsServers")]
        public List<string>? DnsServers { get; set; }

        [JsonPropertyName("SearchDomains")]
        public List<string>? SearchDomains { get; set; }

        [JsonPropertyName("ProxyAutoConfigUrl")]
        public string? ProxyAutoConfigUrl { get; set; }

        [JsonPropertyName("ProxyAutoConfigUrlPersist")]
        public bool ProxyAutoConfigUrlPersist { get; set; }

        public override bool Equals(object? obj)
        {
            return obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);
        }

        public override int GetHashCode()
        {
            return Serializer.ToJson(this).GetHashCode();
        }
    }
}
