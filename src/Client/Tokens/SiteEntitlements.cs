using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The entitlements an entitlement token grants on its site.
/// </summary>
public class SiteEntitlements
{
    [JsonPropertyName("site")] public string SiteName { get; set; }

    [JsonPropertyName("entitlements")] public List<Entitlement> Entitlements { get; set; } = new();

    public string ToEntitlementLogString() =>
        $"Site '{SiteName}': {Entitlements.Count} entitlement(s) [{string.Join(", ", Entitlements.Select(entitlement => entitlement.Name))}]";
}
