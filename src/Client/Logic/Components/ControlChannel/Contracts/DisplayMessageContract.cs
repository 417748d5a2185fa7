/*
 * JSON shape of a gateway message to show, with its action identifier.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class DisplayMessageContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; }
}
