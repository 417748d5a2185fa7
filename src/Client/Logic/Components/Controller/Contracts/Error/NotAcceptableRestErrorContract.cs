using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Body of a 406 answer: the API versions the controller accepts.
/// </summary>
public class NotAcceptableRestErrorContract : RestErrorContract
{
    [JsonPropertyName("supportedVersions")] public List<int> SupportedVersions { get; set; } = new();

    /// <summary>
    /// An empty or unreadable body gives an empty contract.
    /// </summary>
    public static NotAcceptableRestErrorContract FromBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return new NotAcceptableRestErrorContract();
        }

        try
        {
            return JsonSerializer.Deserialize<NotAcceptableRestErrorContract>(body, JsonSerializerOptions.Web)
                   ?? new NotAcceptableRestErrorContract();
        }
        catch (JsonException)
        {
            return new NotAcceptableRestErrorContract();
        }
    }
}
