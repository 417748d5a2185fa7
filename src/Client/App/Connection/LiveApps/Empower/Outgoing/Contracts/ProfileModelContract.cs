using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class ProfileModelContract
{
    /// <summary>
    /// What setProfile and removeProfile take.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("controllerUrl")]
    public string ControllerUrl { get; set; }

    [JsonPropertyName("identityProvider")]
    public string IdentityProvider { get; set; }

    [JsonPropertyName("grouping")]
    public string? Grouping { get; set; }

    /// <summary>
    /// True when an administrator pushed the profile.
    /// </summary>
    [JsonPropertyName("controlledByAdmin")]
    public bool ControlledByAdmin { get; set; }
}
