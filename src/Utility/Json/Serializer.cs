using System.Text.Json;

namespace Shared.Utility.Json;

/// <summary>
/// System.Text.Json with public fields included. Values are written by their runtime type as
/// compact single-line JSON; names are read case-insensitively.
/// </summary>
public static class Serializer
{
    private static readonly JsonSerializerOptions _options = new()
    {
        IncludeFields = true,
        PropertyNameCaseInsensitive = true
    };

    public static JsonSerializerOptions IndentedJson { get; } = new(_options) { WriteIndented = true };

    public static string ToJson(this object? value)
    {
        return ToJson(value, _options);
    }

    public static string ToJson(this object? value, JsonSerializerOptions options)
    {
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options);
    }

    /// <summary>
    /// Throws FormatException when the text is not valid JSON for T.
    /// </summary>
    public static T ToObject<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, _options)!;
        }
        catch (JsonException e)
        {
            throw new FormatException($"Invalid JSON for {typeof(T).Name}: {e.Message}", e);
        }
    }
}
