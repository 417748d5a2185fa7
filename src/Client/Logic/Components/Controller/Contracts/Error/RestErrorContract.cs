using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Body of a rejected request.
/// </summary>
public class RestErrorContract
{
    [JsonPropertyName("message")] public string? Message { get; set; }
}
