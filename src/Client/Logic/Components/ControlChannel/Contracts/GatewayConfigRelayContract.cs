/*
 * JSON shape of a relayed list of a site's gateways.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class GatewayConfigRelayContract
{
    [JsonPropertyName("gateways")]
    public List<Gateway.Types.Gateway> Gateways { get; set; }
}
