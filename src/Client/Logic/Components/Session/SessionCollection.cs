using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The profiles, the selected profile and the live sessions, shared by the setup (which writes the
/// profiles and the selection), the session collection logic (which writes the sessions) and the
/// UI bridge.
/// </summary>
public class SessionCollection
{
    private Profile? _selectedProfile;
    private ISessionLogic? _currentSessionLogic;

    /// <summary>
    /// Raised with the new session before CurrentSessionLogic changes, so handlers can still detach
    /// from the old one.
    /// </summary>
    public event Action<ISessionLogic?>? OnSessionChanging;

    public event Action? OnStartProfileSwitch;

    /// <summary>
    /// Raised when no profile is selected any more (the last one was removed).
    /// </summary>
    public event Action? OnProfileDeselected;

    public List<Profile> Profiles { get; } = new();

    public List<ISessionLogic> Sessions { get; } = new();

    /// <summary>
    /// Selecting a profile other than the selected one and the current session's starts a profile
    /// switch.
    /// </summary>
    public Profile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            var switching = value != null && value.ExtractedId != _selectedProfile?.ExtractedId &&
                            value.ExtractedId != _currentSessionLogic?.Profile.ExtractedId;
            _selectedProfile = value;
            if (switching)
            {
                OnStartProfileSwitch?.Invoke();
            }
            else if (value == null)
            {
                OnProfileDeselected?.Invoke();
            }
        }
    }

    /// <summary>
    /// The member of the profile's group to use: the first by priority whose controller was not
    /// found unavailable, else the one found unavailable longest ago.
    /// </summary>
    public Profile AvailableMember(Profile profile) =>
        Profiles.Where(member => member.Grouping == profile.Grouping).OrderBy(UnavailableAt)
            .ThenBy(member => member.Priority).First();

    /// <summary>
    /// When the profile's controller was found unavailable; the default value when it was not.
    /// </summary>
    public DateTimeOffset UnavailableAt(Profile profile) =>
        Sessions.Find(session => session.Profile.ExtractedId == profile.ExtractedId)?.UnavailableAt ?? default;

    public ISessionLogic? CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }
}
