/*
 * Shape of a control-channel message as JSON, with the keys id, site-id and message; the message
 * body is kept as an unparsed JsonDocument.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    public class VpnDriverControlChannelMessageContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("site-id")]
        public string SiteId { get; set; }

        /// <summary>
        /// The payload stays raw JSON, so its inner structure is not fixed by this type.
        /// </summary>
        [JsonPropertyName("message")]
        public JsonDocument Message { get; set; }
    }
}
