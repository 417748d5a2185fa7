using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Tokens;

/// <summary>
/// One entitlement of a site and the policies that granted it.
/// </summary>
public class Entitlement
{
    [JsonPropertyName("name")] public string Name { get; set; }

    [JsonPropertyName("policyNames")] public List<string> PolicyNames { get; set; } = new();

    /// <summary>
    /// The app shortcuts the entitlement opens.
    /// </summary>
    [JsonPropertyName("apps")] public List<ClientApp> Apps { get; set; } = new();
}
