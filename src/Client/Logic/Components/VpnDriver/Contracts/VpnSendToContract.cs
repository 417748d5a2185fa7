/*
 * JSON shape of a send-to call from the driver; it is bound by the JSON names id, message and
 * site-id, not by the property names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    public class VpnSendToContract
    {
        [JsonPropertyName("id")]
        public string id { get; set; }

        /// <summary>
        /// Typed as object, so any JSON value is accepted and is not parsed further here.
        /// </summary>
        [JsonPropertyName("message")]
        public object message { get; set; }

        [JsonPropertyName("site-id")]
        public string siteId { get; set; }
    }
}
