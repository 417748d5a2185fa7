using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// One site's entry in the driver's "status" notification. SiteState is derived from the Status
    /// text; an unknown text counts as disconnected.
    /// </summary>
    public class SiteStatus
    {
        public const string Disconnected = "disconnected";
        public const string Connected = "connected";
        public const string Up = "up";

        [JsonPropertyName("status")] public string? Status { get; set; } = Disconnected;
        [JsonPropertyName("gw-id")] public string? GatewayId { get; set; }
        [JsonPropertyName("host")] public string? Host { get; set; }
        [JsonPropertyName("ip")] public string? Ip { get; set; }
        [JsonPropertyName("error")] public VpnErrorCode VpnErrorCode { get; set; }

        [JsonIgnore]
        public SiteState SiteState => Status switch
        {
            Up => SiteState.Up,
            Connected => SiteState.Connected,
            _ => SiteState.Disconnected
        };

        public override string ToString()
        {
            return $"Status: {Status}, Gateway: {GatewayId}, Host: {Host}, Ip: {Ip}, Error: {VpnErrorCode}";
        }
    }
}
