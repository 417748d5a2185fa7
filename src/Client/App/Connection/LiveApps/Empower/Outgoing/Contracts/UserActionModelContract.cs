using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// A pending prompt, answered by its id (respondMessage, respondMotd...).
/// </summary>
public class UserActionModelContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    /// <summary>
    /// The kind of prompt: displayMessage, messageOfTheDay, clientNewUpdate, otp...
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("dismissable")]
    public bool Dismissable { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("otp")]
    public OtpModelContract? Otp { get; set; }

    [JsonPropertyName("isDownloading")]
    public bool IsDownloading { get; set; }
}
