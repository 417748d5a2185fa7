using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// The tokens sent to the controller (as the bearer: base64 of this JSON) and to the gateways.
/// Null tokens are left out.
/// </summary>
public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("claimsToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UntrustedClaimsToken { get; set; }

    [JsonPropertyName("entitlementToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EntitlementToken { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
