using System;
using System.Text.Json.Serialization;

namespace Shared.Vpn
{
    /// <summary>
    /// A gateway of a site. DeadAt and the app health fields are runtime state kept by the proxy
    /// site while it picks gateways; they are not part of the deployment.
    /// </summary>
    public class VpnGateway
    {
        [JsonPropertyName("Id")]
        public string Id { get; set; }

        [JsonPropertyName("Hostname")]
        public string Hostname { get; set; }

        [JsonPropertyName("Port")]
        public int Port { get; set; }

        /// <summary>
        /// "dtls", "quic", or anything else for TLS.
        /// </summary>
        [JsonPropertyName("Protocol")]
        public string? Protocol { get; set; }

        [JsonPropertyName("Weight")]
        public int Weight { get; set; }

        [JsonIgnore]
        public DateTime DeadAt { get; set; } = DateTime.MinValue;

        [JsonIgnore]
        public uint AppsTotal { get; set; }

        [JsonIgnore]
        public uint AppsUnhealthy { get; set; }

        [JsonIgnore]
        public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;
    }
}
