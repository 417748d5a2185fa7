using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class SiteModelContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("entitlementCount")]
    public int EntitlementCount { get; set; }

    /// <summary>
    /// disconnected, connected or up, as the VPN driver reports the site's tunnel.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; set; }
}
