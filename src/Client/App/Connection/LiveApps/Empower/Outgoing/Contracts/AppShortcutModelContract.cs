using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// An app shortcut the UI shows; pressing it sends "appTriggered" with its id.
/// </summary>
public class AppShortcutModelContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }
}
