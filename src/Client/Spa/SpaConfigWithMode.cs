using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// SPA key plus the mode of the knock sent before the tunnel connects.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    public SpaConfigWithMode()
    {
    }

    public SpaConfigWithMode(SpaConfig spaConfig, string mode)
    {
        Name = spaConfig.Name;
        Key = spaConfig.Key;
        Mode = mode;
    }

    [JsonPropertyName("mode")] public string Mode { get; set; }
}
