using System.Text.Json.Serialization;
using Shared.Client.Tokens.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The sites the client cannot reach, sent to a gateway; an empty list means all are reachable
/// again.
/// </summary>
public class UnreachableSitesContract : IGatewayContract
{
    [JsonPropertyName("sites")]
    public IEnumerable<string> Sites { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
