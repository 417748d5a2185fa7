using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The claims the device evaluated about itself, sent as the untrusted claims token.
/// </summary>
public class DeviceClaimsToken
{
    public DeviceClaimsToken(Dictionary<string, object?> claims)
    {
        Claims = claims;
    }

    [JsonPropertyName("claims")] public Dictionary<string, object?> Claims { get; }

    public override string ToString() => $"DeviceClaimsToken with {Claims.Count} claim(s): [{string.Join(", ", Claims.Keys)}]";
}
