using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Url;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Compares the profiles an administrator pushed with the stored ones.
/// </summary>
public static class ProfileConfigurationExtensions
{
    /// <summary>
    /// Each pushed profile is a profile link; the administrator's own links are not refused as
    /// admin-controlled.
    /// </summary>
    public static List<ProfileConfiguration> ToProfileConfigurations(this List<ProfileContract> profileContracts) =>
        profileContracts.Select(contract =>
        {
            var url = UrlFormatter.ValidateControllerUrl(contract.Url, Array.Empty<string>(), out var config);
            return new ProfileConfiguration(contract.Name, new ControllerUrl(url, config.Spa), config.CaFingerprint,
                config.IdentityProviderName ?? string.Empty, contract.Grouping, contract.Priority);
        }).ToList();

    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this List<ProfileConfiguration> configured,
        List<Profile> existing) =>
        configured.Where(configuration => !existing.Any(profile => Matches(configuration, profile)));

    /// <summary>
    /// Managed profiles of this collective whose pushed settings changed, rebuilt from the pushed
    /// settings with their current identity provider.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this List<ProfileConfiguration> configured,
        List<Profile> existing, string caFingerprint) =>
        from profile in existing
        where profile.ConfiguringCollective == caFingerprint
        from configuration in configured
        where Matches(configuration, profile) &&
              (configuration.Name != profile.Name || configuration.CaFingerprint != profile.CaFingerprint)
        select new Profile(configuration, profile.IdentityProvider, caFingerprint);

    /// <summary>
    /// Profiles the user added for this collective's controller, not marked as managed by it.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesAddedByUser(this List<Profile> existing,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier) =>
        existing.Where(profile => profile.ConfiguringCollective != configuringCollectiveIdentifier.CaFingerprint &&
                                  profile.ControllerUrl.Url.Host == configuringCollectiveIdentifier.ControllerHost);

    public static IEnumerable<Profile> SelectRemovedProfiles(this List<Profile> existing,
        List<ProfileConfiguration> configured, string caFingerprint) =>
        existing.Where(profile => profile.ConfiguringCollective == caFingerprint &&
                                  !configured.Any(configuration => Matches(configuration, profile)));

    private static bool Matches(ProfileConfiguration configuration, Profile profile) =>
        configuration.IsSameProfileAs(profile) &&
        configuration.IdentityProviderName.Equals(profile.IdentityProvider.Name, StringComparison.InvariantCultureIgnoreCase);
}
