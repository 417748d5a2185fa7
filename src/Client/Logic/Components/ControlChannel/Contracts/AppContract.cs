using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// One app of a site's app catalogue, as sent with "app-update".
/// </summary>
public class AppContract
{
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }

    [JsonPropertyName("uri")]
    public string Uri { get; set; }
}
