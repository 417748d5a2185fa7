/*
 * Holds an auto-login flag and an optional stored settings string under fixed JSON names.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection
{
    public class ReadyParams
    {
        [JsonPropertyName("autoLogin")]
        public bool AutoLogin;

        [JsonPropertyName("storedSettingsBlob")]
        public string? StoredSettingsBlob;
    }
}
