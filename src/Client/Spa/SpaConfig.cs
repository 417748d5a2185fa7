using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// Single Packet Authorization key of a site and the name it is known by.
/// </summary>
public class SpaConfig
{
    [JsonPropertyName("name")] public string? Name { get; set; }

    [JsonPropertyName("key")] public string? Key { get; set; }
}
