/*
 * Maps the "site" object of an entitlement token payload, which TokenParser reads with
 * case-insensitive web options. Gateways and brokers stay empty lists when the JSON leaves them
 * out, while routes, excluded routes, description and the SPA fields stay null.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// Site part of an entitlement token. Gateway and broker lists default to empty.
/// </summary>
public class SiteInfo
{
    [JsonPropertyName("id")] public string Id { get; set; }

    [JsonPropertyName("name")] public string Name { get; set; }

    [JsonPropertyName("apiVersion")] public int ApiVersion { get; set; }

    [JsonPropertyName("description")] public string? Description { get; set; }

    /// <summary>
    /// Null when absent, unlike the gateway and broker lists, so readers have to handle null and
    /// empty alike.
    /// </summary>
    [JsonPropertyName("routes")] public List<string>? Routes { get; set; }

    [JsonPropertyName("excludedRoutes")] public List<string>? ExcludedRoutes { get; set; }

    [JsonPropertyName("gateways")] public List<GatewayInfo> Gateways { get; set; } = new();

    [JsonPropertyName("connectionBrokers")] public List<ConnectionBrokerInfo> ConnectionBrokers { get; set; } = new();

    [JsonPropertyName("entitlementBasedRouting")] public bool EntitlementBasedRouting { get; set; }

    [JsonPropertyName("spaKey")] public string? SpaKey { get; set; }

    [JsonPropertyName("spaKeyName")] public string? SpaKeyName { get; set; }
}
