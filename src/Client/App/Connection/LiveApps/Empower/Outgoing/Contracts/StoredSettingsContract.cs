using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The secure-storage blob a web UI keeps and hands back in ready.
/// </summary>
public class StoredSettingsContract
{
    [JsonPropertyName("storedSettingsBlob")]
    public string? StoredSettingsBlob { get; set; }
}
