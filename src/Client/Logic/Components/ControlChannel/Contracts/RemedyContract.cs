/*
 * Binds each remedy field to its JSON name, so renaming a C# property leaves the wire format
 * alone; of the seven fields, only Type, Name and DisplayName are declared nullable, the rest
 * expected present.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// One remedy a gateway asks for; Type names it inside a one-of.
/// </summary>
public class RemedyContract
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("providerId")]
    public string ProviderId { get; set; }

    [JsonPropertyName("claimSuffix")]
    public string ClaimSuffix { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; }
}
