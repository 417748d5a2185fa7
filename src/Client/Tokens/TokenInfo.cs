using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// Token part of an entitlement token: its id, expiry and the tunnel addresses allocated for it.
/// </summary>
public class TokenInfo
{
    [JsonPropertyName("jti")] public string TokenId { get; set; }

    [JsonPropertyName("exp")] public long Expiration { get; set; }

    [JsonPropertyName("allocatedIpv4")] public string? AllocatedIpv4 { get; set; }

    [JsonPropertyName("allocatedIpv6")] public string? AllocatedIpv6 { get; set; }

    [JsonIgnore] public DateTime ExpirationTime => DateTimeOffset.FromUnixTimeSeconds(Expiration).UtcDateTime;
}
