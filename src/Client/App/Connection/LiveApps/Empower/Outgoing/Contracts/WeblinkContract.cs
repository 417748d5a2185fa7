using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// A URL for the UI to open; sent as "webLink" or "samlLink".
/// </summary>
public class WeblinkContract
{
    [JsonPropertyName("url")]
    public string Url { get; set; }
}
