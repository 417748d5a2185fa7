using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// Payload of a claims token.
/// </summary>
public class ClaimsTokenInfo
{
    [JsonPropertyName("jti")] public string TokenId { get; set; }

    [JsonPropertyName("username")] public string Username { get; set; }

    [JsonPropertyName("distinguishedName")] public string DistinguishedName { get; set; }

    [JsonPropertyName("exp")] public long Expiration { get; set; }

    [JsonIgnore] public DateTime ExpirationTime => DateTimeOffset.FromUnixTimeSeconds(Expiration).UtcDateTime;

    /// <summary>
    /// Logged; carries no user name.
    /// </summary>
    public override string ToString() => $"TokenId: {TokenId}, Expires: {ExpirationTime:u}";
}
