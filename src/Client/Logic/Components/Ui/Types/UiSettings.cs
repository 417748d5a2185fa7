using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types {
    /// <summary>
    /// This is when the user wants to save the settings.
    /// </summary>
    public class UiSettings {
    }

    /// <summary>
    /// Type 0 and Value false are left out of the JSON when writing.
    /// </summary>
    public class UiSettingsChanged {
        [JsonPropertyName("type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Type;

        [JsonPropertyName("value")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Value;
    }
}
