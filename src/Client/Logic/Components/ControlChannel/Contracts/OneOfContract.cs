using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// Alternative remedies of one group; the user needs to satisfy only one.
/// </summary>
public class OneOfContract
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("actions")]
    public List<RemedyContract> Actions { get; set; }
}
