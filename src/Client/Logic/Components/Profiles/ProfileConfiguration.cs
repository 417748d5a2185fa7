using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile as a collective's administrator wants it.
/// </summary>
public class ProfileConfiguration
{
    public ProfileConfiguration(string name, ControllerUrl controllerUrl, string? caFingerprint, string identityProviderName,
        string? grouping = null, int priority = 0)
    {
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProviderName = identityProviderName;
        Grouping = grouping;
        Priority = priority;
    }

    public string Name { get; }

    public ControllerUrl ControllerUrl { get; }

    public string? CaFingerprint { get; }

    public string IdentityProviderName { get; }

    /// <summary>
    /// The profile group it fails over with, and its place there (lower first).
    /// </summary>
    public string? Grouping { get; }

    public int Priority { get; }

    /// <summary>
    /// Same controller, whatever the identity provider.
    /// </summary>
    public bool IsSameProfileAs(Profile profile) => ControllerUrl.Url == profile.ControllerUrl.Url;

    public string ToLogString() => $"profile configuration '{Name}' ({ControllerUrl.Url.Host}, {IdentityProviderName})";
}
