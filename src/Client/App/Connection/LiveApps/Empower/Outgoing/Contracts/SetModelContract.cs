using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The whole state the UI shows; sent as "setModel" on every change.
/// </summary>
public class SetModelContract
{
    /// <summary>
    /// A ConnectionStatus name: Idle, Connecting, Connected, Reconnecting, ConnectedWaitingForDevice,
    /// Disconnecting.
    /// </summary>
    [JsonPropertyName("connectionStatus")]
    public string ConnectionStatus { get; set; }

    [JsonPropertyName("suspended")]
    public bool Suspended { get; set; }

    /// <summary>
    /// True while the profile setup is being loaded or changed.
    /// </summary>
    [JsonPropertyName("loading")]
    public bool Loading { get; set; }

    /// <summary>
    /// Why the last profile change failed, e.g. an invalid URL.
    /// </summary>
    [JsonPropertyName("setupError")]
    public string? SetupError { get; set; }

    [JsonPropertyName("profiles")]
    public List<ProfileModelContract> Profiles { get; set; } = new();

    /// <summary>
    /// The id of the selected profile.
    /// </summary>
    [JsonPropertyName("selectedProfile")]
    public string? SelectedProfile { get; set; }

    [JsonPropertyName("profileSelectionOngoing")]
    public bool ProfileSelectionOngoing { get; set; }

    /// <summary>
    /// Switching or Done; null before the first switch.
    /// </summary>
    [JsonPropertyName("profileSwitching")]
    public string? ProfileSwitching { get; set; }

    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; }

    [JsonPropertyName("autoSaml")]
    public bool AutoSaml { get; set; }

    [JsonPropertyName("keepCredentials")]
    public bool KeepCredentials { get; set; }

    [JsonPropertyName("pinCaching")]
    public bool PinCaching { get; set; }

    [JsonPropertyName("noIntroMessage")]
    public bool NoIntroMessage { get; set; }

    [JsonPropertyName("clientType")]
    public string ClientType { get; set; }

    [JsonPropertyName("shouldAutoLogin")]
    public bool ShouldAutoLogin { get; set; }

    /// <summary>
    /// The signed-in user; null when nobody is signed in.
    /// </summary>
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("portalBannerShown")]
    public bool PortalBannerShown { get; set; }

    [JsonPropertyName("sites")]
    public List<SiteModelContract> Sites { get; set; } = new();

    [JsonPropertyName("apps")]
    public List<AppShortcutModelContract> Apps { get; set; } = new();

    /// <summary>
    /// The pending sign-in prompt; null when none is pending.
    /// </summary>
    [JsonPropertyName("login")]
    public LoginModelContract? Login { get; set; }

    /// <summary>
    /// The pending prompts the UI answers by id.
    /// </summary>
    [JsonPropertyName("actions")]
    public List<UserActionModelContract> Actions { get; set; } = new();

    [JsonPropertyName("clientSettings")]
    public UiControllerSettingsContract ClientSettings { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }
}
