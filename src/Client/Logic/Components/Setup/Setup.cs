using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The persisted profiles (in secure storage) and the selected one. The in-memory list and the
/// selection live in the SessionCollection, which the UI bridge and the sessions share.
/// </summary>
public class Setup
{
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly SessionCollection _sessionCollection;

    public Setup(ISecureStorage secureStorage, ISettingsManager settingsManager, SessionCollection sessionCollection)
    {
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        _sessionCollection = sessionCollection;
    }

    /// <summary>
    /// True until the setup logic has run every pending change.
    /// </summary>
    public bool Loading { get; set; } = true;

    /// <summary>
    /// A profile is selected, so sessions can start.
    /// </summary>
    public bool Created => SelectedProfile != null;

    public string? ErrorMessage { get; set; }

    public List<Profile> Profiles => _sessionCollection.Profiles;

    public Profile? SelectedProfile => _sessionCollection.SelectedProfile;

    /// <summary>
    /// Reads every stored profile; a profile that cannot be read is logged and skipped.
    /// </summary>
    public void Preload()
    {
        var profiles = new List<Profile>();
        foreach (var id in _secureStorage.FetchProfileIds())
        {
            try
            {
                var data = _secureStorage.LoadProfile(id);
                if (data != null)
                {
                    profiles.Add(StoredProfile.FromJson(data).ToProfile());
                }
            }
            catch (Exception e) when (e is JsonException or ErrorMessageException)
            {
                Log.Warn($"Stored profile '{id}' cannot be read: {e.Message}");
            }
        }

        Profiles.Clear();
        Profiles.AddRange(profiles);

        if (SelectedProfile != null)
        {
            _sessionCollection.SelectedProfile = FindById(SelectedProfile.ExtractedId);
        }
    }

    public IList<Profile> FetchAllProfiles() => Profiles.ToList();

    public void SetProfile(string profileId)
    {
        var profile = FindById(profileId) ?? throw new ArgumentException($"No profile '{profileId}'");
        if (profile.Grouping != null)
        {
            // Choosing the available member of a profile group.
            profile = _sessionCollection.AvailableMember(profile);
            Log.Info($"Profile group '{profile.Grouping}' uses {profile.ToLogString()}");
        }

        _sessionCollection.SelectedProfile = profile;
    }

    public void SetProfile(Profile profile) => SetProfile(profile.ExtractedId);

    /// <summary>
    /// Persists the selection, so the next start selects the same profile.
    /// </summary>
    public void SynchronizeProfile(Profile profile) => _settingsManager.Profile = profile.ExtractedId;

    public Profile? FindProfile(Uri controllerUrl, string identityProviderName) =>
        Profiles.Find(profile => profile.ControllerUrl.Url == controllerUrl &&
                                 profile.IdentityProvider.Name.Equals(identityProviderName, StringComparison.InvariantCultureIgnoreCase));

    /// <summary>
    /// Stores or replaces the profile; the controller's CA certificate is stored too when given.
    /// </summary>
    public void StoreProfile(Profile profile, string? controllerCertificate)
    {
        _secureStorage.StoreProfile(profile.ExtractedId, StoredProfile.FromProfile(profile).ToJson());
        if (controllerCertificate != null)
        {
            _secureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Host, controllerCertificate);
        }

        Profiles.RemoveAll(existing => existing.ExtractedId == profile.ExtractedId);
        Profiles.Add(profile);
    }

    /// <summary>
    /// Removing the selected profile selects the first one left, or none.
    /// </summary>
    public void RemoveProfile(Profile profile)
    {
        Log.Info($"Removing {profile.ToLogString()}");
        _secureStorage.RemoveProfile(profile.ExtractedId);
        _secureStorage.RemoveCredentials(profile.ExtractedId);
        Profiles.RemoveAll(existing => existing.ExtractedId == profile.ExtractedId);

        if (SelectedProfile?.ExtractedId == profile.ExtractedId)
        {
            _sessionCollection.SelectedProfile = Profiles.FirstOrDefault();
        }
    }

    public void AcceptUserApproval() => _settingsManager.HasUserApproval = true;

    /// <summary>
    /// Runs at once (not deferred), since some callers use it only to delete.
    /// </summary>
    public IEnumerable<(ConfiguringCollectiveIdentifier, List<ProfileContract>)> GetAndDeleteProfileConfigurations() =>
        _secureStorage.GetAndDeleteProfileConfigurations()
            .Select(stored => (ConfiguringCollectiveIdentifier.Parse(stored.configuringCollectiveIdentifier),
                JsonSerializer.Deserialize<List<ProfileContract>>(stored.data) ?? new List<ProfileContract>()))
            .ToList();

    public void StoreProfileConfiguration(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        List<ProfileContract> profileContracts) =>
        _secureStorage.StoreProfileConfiguration(configuringCollectiveIdentifier.ToString(),
            JsonSerializer.Serialize(profileContracts));

    public void DeleteProfileConfigurations() => _secureStorage.GetAndDeleteProfileConfigurations().ToList();

    /// <summary>
    /// The collective no longer manages its profiles; they stay, as if the user had added them.
    /// </summary>
    public void RemoveConfiguringCollectiveForCaFingerprint(string caFingerprint)
    {
        foreach (var profile in Profiles.Where(profile => profile.ConfiguringCollective == caFingerprint).ToList())
        {
            StoreProfile(new Profile(profile.Name, profile.ControllerUrl, profile.CaFingerprint, profile.IdentityProvider,
                profile.Priority, null, profile.Grouping), null);
        }
    }

    /// <summary>
    /// The sessions of the selected profile, or of every member of its profile group.
    /// </summary>
    public IEnumerable<ISessionLogic> GetSessionsForCurrentProfile() =>
        _sessionCollection.Sessions.Where(session =>
            session.Profile.ExtractedId == SelectedProfile?.ExtractedId ||
            (session.Profile.Grouping != null && session.Profile.Grouping == SelectedProfile?.Grouping)).ToList();

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        foreach (var session in GetSessionsForCurrentProfile())
        {
            session.UnavailableAt = default;
        }
    }

    /// <summary>
    /// The secure storage was reloaded for the web client; the profiles are read again by the next
    /// retrieval.
    /// </summary>
    public void ReloadProfilesForWeb()
    {
        Profiles.Clear();
        _sessionCollection.SelectedProfile = null;
    }

    /// <summary>
    /// The selected profile forgets the sign-in it remembered (its credentials).
    /// </summary>
    public void ClearRememberMe()
    {
        if (SelectedProfile?.IdentityProvider is CredentialProvider credentialProvider)
        {
            credentialProvider.RememberMe = false;
            credentialProvider.DiscardToken(true);
        }
    }

    /// <summary>
    /// After a CA rollover the profiles pinned to the old CA are pinned to the new one.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string currentCaFingerprint, string nextCaFingerprint)
    {
        foreach (var profile in Profiles.Where(profile => profile.CaFingerprint == currentCaFingerprint).ToList())
        {
            profile.CaFingerprint = nextCaFingerprint;
            StoreProfile(profile, null);
        }
    }

    private Profile? FindById(string profileId) => Profiles.Find(profile => profile.ExtractedId == profileId);
}
