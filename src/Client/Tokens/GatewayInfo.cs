/*
 * JSON shape of one gateway of a site: name, host, a tunnel protocol read by its enum name, and a
 * weight.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

public class GatewayInfo
{
    [JsonPropertyName("name")] public string Name { get; set; }

    [JsonPropertyName("host")] public string Host { get; set; }

    [JsonPropertyName("vpnProtocol")] public VpnProtocol VpnProtocol { get; set; }

    [JsonPropertyName("weight")] public int Weight { get; set; }
}
