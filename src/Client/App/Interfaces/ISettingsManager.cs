/*
 * Declares the persisted client settings, each with its JSON property name, and supplies default
 * logic for managed app config. ProcessManagedAppConfig parses a provisioned flat JSON string map,
 * sets UseSafariForAuthentication and DefaultProfiles from reserved keys, and stores the raw
 * string in ManagedAppConfig. ManagedAppConfigDeviceClaims later reads that stored string back and
 * returns only the non-reserved keys. Confirmed messages of the day are kept as a JSON map from
 * collective to message.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Tokens;
using Shared.Utility.Json;
using Shared.Debug;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    /// <summary>
    /// Reserved managed app config keys; keys with the ag_ prefix are treated as settings and are
    /// left out of device claims.
    /// </summary>
    static string ManagedAppConfigMainKey = "ag_config";
    static string ManagedAppConfigControllerUrl = "ag_url";
    static string ManagedAppConfigUseSafariForAuthentication = "ag_use_safari_for_external_authentication";

    [JsonPropertyName(nameof(TimeoutSettings))]
    TimeoutSettings TimeoutSettings { get; }

    [JsonPropertyName(nameof(ControllerUrl))]
    Uri? ControllerUrl { get; set; }

    [JsonPropertyName(nameof(ScriptsPath))]
    string? ScriptsPath { get; }

    [JsonPropertyName(nameof(IsWeb))]
    bool IsWeb => false;

    [JsonPropertyName(nameof(IsService))]
    bool IsService => false;

    /// <summary>
    /// Control auto-starting profile when it has been added.
    /// </summary>
    [JsonPropertyName(nameof(AutoStart))]
    bool AutoStart { get; set; }

    /// <summary>
    /// Control auto-redirect to identity providers for auth.
    /// </summary>
    [JsonPropertyName(nameof(AutoSaml))]
    bool AutoSaml { get; set; }

    [JsonPropertyName(nameof(DefaultRememberMe))]
    bool DefaultRememberMe => false;

    /// <summary>
    /// Like several members below, the default getter returns a fixed value and the setter discards
    /// its input, so a value persists only where an implementation overrides both.
    /// </summary>
    [JsonPropertyName(nameof(DefaultProfiles))]
    List<string>? DefaultProfiles { get => null; set { } }

    bool UseSafariForAuthentication { get => false; set { } }

    [JsonPropertyName(nameof(KeepCredentials))]
    bool KeepCredentials { get => false; set { } }

    [JsonPropertyName(nameof(PinCaching))]
    bool PinCaching { get => false; set { } }

    bool AreScriptsDisabled => false;

    string? PreferredAuthenticationCertificateName => null;

    [JsonPropertyName(nameof(ManagedAppConfig))]
    string? ManagedAppConfig { get => null; set { } }

    /// <summary>
    /// Whether a new version has been uploaded to the Controller and we are waiting for the user to approve.
    /// </summary>
    [JsonPropertyName(nameof(HasPendingVersionUpdate))]
    bool HasPendingVersionUpdate { get; set; }

    /// <summary>
    /// Whether the user has approved running scripts.
    /// </summary>
    [JsonPropertyName(nameof(HasUserApproval))]
    bool HasUserApproval { get; set; }

    [JsonPropertyName(nameof(UiControllerSettings))]
    UiControllerSettingsContract? UiControllerSettings { get => null; set { } }

    /// <summary>
    /// True if the user has acknowledged the one-time first usage intro message.
    /// </summary>
    bool NoIntroMessage { get => false; set { } }

    [JsonPropertyName(nameof(Profile))]
    string? Profile { get; set; }

    [JsonPropertyName(nameof(ProfilesControlledByAdminCollectives))]
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    bool ProtectionProfileMode { get => false; }

    string? ConfirmedMessageOfTheDay { get => null; set { } }

    void Wipe();

    /// <summary>
    /// Parses the managed application config and extracts any device claims.
    /// </summary>
    Dictionary<string, object?> ManagedAppConfigDeviceClaims()
    {
        var claims = new Dictionary<string, object?>();
        var appConfig = ManagedAppConfig;

        if (!string.IsNullOrEmpty(appConfig))
        {
            try
            {
                var configValues = Serializer.ToObject<Dictionary<string, string>>(appConfig);
                foreach (var key in configValues.Keys)
                {
                    // The check is case-sensitive, so ag_url is left out but a key such as AG_url
                    // is returned as a claim.
                    if (!key.StartsWith("ag_", StringComparison.InvariantCulture))
                    {
                        claims.Add(key, configValues[key]);
                    }
                }
            }
            catch (FormatException e)
            {
                // Only FormatException is caught and logged here; any other exception from parsing
                // reaches the caller.
                Log.Error($"Error while loading managed app config: {e}");
            }
        }

        return claims;
    }

    /// <summary>
    /// Process a managed app config, so it can be used.
    /// </summary>
    void ProcessManagedAppConfig(string? provisionedConfig, bool enforced = false)
    {
        try
        {
            if (string.IsNullOrEmpty(provisionedConfig))
            {
                Log.Info("No managed app config found.");
                return;
            }
            Log.Info("Found managed app config.");
            // Unless enforced is set, a config identical to the one already stored is skipped, so
            // provisioning the same string again changes nothing.
            if (!enforced && provisionedConfig == ManagedAppConfig)
            {
                return;
            }
            var values = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
            Log.Info($"App config keys: {string.Join(", ", values.Keys)}");
            
            var useSafariForAuthentication = values.TryGetValue(ManagedAppConfigUseSafariForAuthentication, out var isUseSafariForAuthenticationValue);
            // True only when the key is present and its value equals true ignoring case, so a
            // missing key or a value such as yes resets the flag to false.
            UseSafariForAuthentication = useSafariForAuthentication && !string.IsNullOrEmpty(isUseSafariForAuthenticationValue) && isUseSafariForAuthenticationValue.Equals("true", StringComparison.OrdinalIgnoreCase);

            if (values.TryGetValue(ManagedAppConfigControllerUrl, out var urls) && !string.IsNullOrEmpty(urls))
            {
                // Links are separated by semicolons; for example, a;b gives two default profiles.
                DefaultProfiles = urls.Split(";").ToList();
                Log.Info("Found managed profile links: " +
                         $"{string.Join(", ", DefaultProfiles.Select(LogPackageHandler.TruncateProfileLink))}");
                // The controller URL is cleared so the managed profile links take its place.
                ControllerUrl = null;
            }
            // The config is stored last so a parse failure leaves the old one in place.
            ManagedAppConfig = provisionedConfig;
        }
        catch (Exception e)
        {
            // Failures are logged here without rethrowing; settings assigned before the failure,
            // such as UseSafariForAuthentication, stay assigned.
            Log.Error($"Invalid managed app config: {e}");
        }
    }

    /// <summary>
    /// Parses the current JSON map, or starts from an empty map when it is null, sets key to value
    /// whether or not it already existed, and returns the serialized map.
    /// </summary>
    public string AddOrUpdateSetting(string? currentJson, string key, string value)
    {
        var current = currentJson is not null ? Serializer.ToObject<Dictionary<string, string>>(currentJson) : null;
        current ??= new();
        if (current.ContainsKey(key))
        {
            current[key] = value;
        }
        else
        {
            current.TryAdd(key, value);
        }
        return Serializer.ToJson(current);
    }

    public void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message)
    {
        var json = ConfirmedMessageOfTheDay;
        // Keeps one confirmed message per collective, so confirming a new message for the same
        // collective replaces the previous one.
        ConfirmedMessageOfTheDay = AddOrUpdateSetting(json, collective, message);        
    }

    public bool IsConfirmedMessageOfTheDay(string collective, string message)
    {
        var json = ConfirmedMessageOfTheDay;
        var settings = json is not null ? Serializer.ToObject<Dictionary<string, string>>(json) : null;
        // True only when the collective has a stored message exactly equal to message; no stored
        // map, or a changed message, counts as unconfirmed.
        return settings?.TryGetValue(collective, out var current) == true && message == current;
    }
}
