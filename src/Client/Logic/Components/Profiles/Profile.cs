using System.Security.Cryptography;
using System.Text;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// One connection target: a controller, the identity provider to sign in with, and the pinned CA.
/// </summary>
public class Profile
{
    public Profile(string name, ControllerUrl controllerUrl, string? caFingerprint, IdentityProvider identityProvider,
        int priority, string? configuringCollective, string? grouping)
    {
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProvider = identityProvider;
        Priority = priority;
        ConfiguringCollective = configuringCollective;
        Grouping = grouping;
    }

    public Profile(ProfileConfiguration configuration, IdentityProvider identityProvider, string configuringCollective)
        : this(configuration.Name, configuration.ControllerUrl, configuration.CaFingerprint, identityProvider,
            configuration.Priority, configuringCollective, configuration.Grouping)
    {
    }

    /// <summary>
    /// Stable for the same controller and identity provider; keys the stored profile, its
    /// credentials and the persisted selection.
    /// </summary>
    public string ExtractedId
    {
        get
        {
            var source = $"{ControllerUrl.Url.AbsoluteUri}|{IdentityProvider.Name}".ToLowerInvariant();
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..16].ToLowerInvariant();
        }
    }

    public string Name { get; }

    public ControllerUrl ControllerUrl { get; }

    public string? CaFingerprint { get; set; }

    public IdentityProvider IdentityProvider { get; }

    /// <summary>
    /// Order inside a profile group, lower first; 0 for profiles the user added.
    /// </summary>
    public int Priority { get; }

    /// <summary>
    /// CA fingerprint of the collective whose administrator manages this profile; null when the
    /// user added it.
    /// </summary>
    public string? ConfiguringCollective { get; }

    /// <summary>
    /// Name of the profile group that fails over collectively; null when not grouped.
    /// </summary>
    public string? Grouping { get; }

    public string ToLogString() => $"profile '{Name}' ({ControllerUrl.Url.Host}, {IdentityProvider.Name})";
}
