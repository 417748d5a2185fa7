/*
 * JSON payload naming a site and a gateway; every instance carries the same fixed ConfigId set in
 * the constructor.
 */
using System.Text.Json.Serialization;


namespace Shared.Client.Logic.Components.Gateway.Types
{
    public class DisconnectedGateway
    {
        /// <summary>
        /// Public fields need JsonInclude because System.Text.Json serializes only properties by
        /// default.
        /// </summary>
        [JsonInclude, JsonPropertyName("id")] public readonly string ConfigId;
        [JsonInclude, JsonPropertyName("site-id")] public readonly string SiteId;
        [JsonInclude, JsonPropertyName("gw-id")] public readonly string GatewayId;


        public DisconnectedGateway(string siteId, string gatewayId)
        {
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
