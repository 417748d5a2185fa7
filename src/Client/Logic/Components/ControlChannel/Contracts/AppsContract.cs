using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The app catalogue of a site, keyed by app id.
/// </summary>
public class AppsContract
{
    [JsonPropertyName("apps")]
    public Dictionary<string, AppContract> Apps { get; set; }
}
