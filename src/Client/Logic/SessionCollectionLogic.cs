using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.Logic;

/// <summary>
/// Keeps one session for the selected profile: creates it when a profile is selected, disposes it
/// when the profile is switched away from or removed, and processes it on each pass of the main
/// loop. The members of a profile group keep their sessions, which remember when their controller
/// was found unavailable. The UI's session commands go to the current session.
/// </summary>
public class SessionCollectionLogic : IDisposable
{
    /// <summary>
    /// How often a fallback session probes its group's preferred profile.
    /// </summary>
    private const int PreferredProfileProbeSeconds = 30;

    private readonly SessionCollection _sessionCollection;
    private readonly SessionLogicFactory _sessionLogicFactory;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly RetryTimer _preferredProfileProbeTimer = new(PreferredProfileProbeSeconds);

    /// <summary>
    /// Set while the members of a profile group are probed for one that is reachable.
    /// </summary>
    private CancellationTokenSource? _profileSelection;

    private Task<bool?>? _probe;
    private ISessionLogic? _probedSession;

    public SessionCollectionLogic(SessionCollection sessionCollection, SessionLogicFactory sessionLogicFactory,
        ISystemInformationProvider systemInformationProvider)
    {
        _sessionCollection = sessionCollection;
        _sessionLogicFactory = sessionLogicFactory;
        _systemInformationProvider = systemInformationProvider;
        // The main loop stays in setup while no profile is selected, so the sessions end here.
        _sessionCollection.OnProfileDeselected += DisposeSessions;
    }

    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event System.Action? OnFinishProfileSwitch;
    public event Action<string>? OnProfileSelected;

    public bool ProfileSelectionOngoing => _profileSelection != null;

    private ISessionLogic? Current => _sessionCollection.CurrentSessionLogic;

    /// <summary>
    /// False when no profile is selected any more, so the main loop returns to setup.
    /// </summary>
    public async Task<bool> ProcessAsync(Time currentTime)
    {
        var selectedProfile = _sessionCollection.SelectedProfile;
        if (selectedProfile == null)
        {
            DisposeSessions();
            return false;
        }

        // A session whose profile joined or left a profile group is started anew once signed out.
        if (Current?.Profile.ExtractedId != selectedProfile.ExtractedId ||
            (Current.Profile.Grouping != selectedProfile.Grouping && Current.ConnectionStatus.IsDisconnected()))
        {
            await SwitchSessionAsync(selectedProfile);
            OnProfileSelected?.Invoke(selectedProfile.ExtractedId);
            OnFinishProfileSwitch?.Invoke();
            OnSendCurrentState?.Invoke();
            // A profile group's member is used once its controller answers.
            if (Current!.Profile.Grouping != null && Current.ConnectionStatus.IsDisconnected())
            {
                StartProbe(Current);
            }
        }

        if (_probe is { IsCompleted: true })
        {
            await EndProbeAsync();
        }

        // A probed member waits, and so does one that has just given way to another.
        if ((_probe != null && _probedSession == Current) || Current!.Profile.ExtractedId != _sessionCollection.SelectedProfile?.ExtractedId)
        {
            return true;
        }

        await Current!.ProcessAsync(currentTime);
        await Current.EvaluateIdleTimeoutAsync(_systemInformationProvider.GetUserSecondsIdle(), currentTime);
        ProbePreferredProfile(currentTime);
        return true;
    }

    /// <summary>
    /// The current session belongs to a profile group whose preferred profile is another one.
    /// </summary>
    public bool IsFallbackSession()
    {
        if (Current?.Profile.Grouping == null)
        {
            return false;
        }

        return PreferredProfile(Current.Profile.Grouping)?.ExtractedId != Current.Profile.ExtractedId;
    }

    /// <summary>
    /// When the first member of the current profile group was found unavailable; the default value
    /// while some member is still available.
    /// </summary>
    public DateTimeOffset GetFirstUnavailableAtInGroup() =>
        _sessionCollection.Profiles.Where(profile => profile.Grouping != null && profile.Grouping == Current?.Profile.Grouping)
            .Select(profile => Find(profile)?.UnavailableAt ?? default).DefaultIfEmpty().Min();

    public void AbortProfileSelection() => _profileSelection?.Cancel();

    public void Logout(bool clearCredentials, ErrorMessage? errorMessage) => Current?.Logout(clearCredentials, errorMessage);

    public Task SuspendAsync() => Current?.SuspendAsync() ?? Task.CompletedTask;

    public void Resume() => Current?.Resume();

    public void PortalBannerShown() => Current?.PortalBannerShown();

    public Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration) =>
        Current?.HandleProfileConfigurationChangedAsync(applyProfileConfiguration) ?? Task.CompletedTask;

    public void RemoveProfileConfigurationUserAction() =>
        Current?.AbortPendingUserActions(typeof(ProfileConfigurationUpdateAction));

    public void Dispose() => DisposeSessions();

    /// <summary>
    /// Sessions of other profiles end. A member of the new profile's group that was signed in is
    /// signed out by a fresh session, which keeps when its controller was found unavailable.
    /// </summary>
    private async Task SwitchSessionAsync(Profile selectedProfile)
    {
        var previous = Current;
        _sessionCollection.CurrentSessionLogic = null;
        foreach (var sessionLogic in _sessionCollection.Sessions.ToList())
        {
            var sameGroup = selectedProfile.Grouping != null && sessionLogic.Profile.Grouping == selectedProfile.Grouping;
            if (!sameGroup || (sessionLogic == previous && !sessionLogic.ConnectionStatus.IsDisconnected()))
            {
                EndSession(sessionLogic);
                if (sameGroup)
                {
                    var replacement = await StartSessionAsync(sessionLogic.Profile);
                    replacement.UnavailableAt = sessionLogic.UnavailableAt;
                }
            }
        }

        _sessionCollection.CurrentSessionLogic = Find(selectedProfile) ?? await StartSessionAsync(selectedProfile);
    }

    /// <summary>
    /// A signed-in fallback session probes its group's preferred profile now and then, until the
    /// user is offered to reconnect to it.
    /// </summary>
    private void ProbePreferredProfile(Time currentTime)
    {
        if (_probe != null || !IsFallbackSession() || !Current!.ConnectionStatus.IsLoggedIn() || Current.RetryGuid != null ||
            !_preferredProfileProbeTimer.HasTimedOut(currentTime) ||
            Find(PreferredProfile(Current.Profile.Grouping!)!) is not { } preferredSession)
        {
            return;
        }

        _preferredProfileProbeTimer.RestartTimer(currentTime);
        StartProbe(preferredSession);
    }

    private void StartProbe(ISessionLogic sessionLogic)
    {
        _profileSelection?.Cancel();
        _profileSelection = new CancellationTokenSource();
        _probedSession = sessionLogic;
        _probe = sessionLogic.IsControllerReachable(_profileSelection.Token);
        OnSendCurrentState?.Invoke();
    }

    /// <summary>
    /// A selected member whose controller does not answer gives way to an available member of its
    /// group (unless the user aborted the probe); a preferred profile that answers again is offered
    /// to the fallback session.
    /// </summary>
    private async Task EndProbeAsync()
    {
        var reachable = await _probe!;
        var probedSession = _probedSession!;
        var aborted = _profileSelection!.IsCancellationRequested;
        _probe = null;
        _probedSession = null;
        _profileSelection.Dispose();
        _profileSelection = null;

        if (probedSession == Current && reachable == false && !aborted)
        {
            var member = _sessionCollection.AvailableMember(probedSession.Profile);
            if (_sessionCollection.UnavailableAt(member) == default)
            {
                Log.Info($"{probedSession.Profile.ToLogString()} is unavailable, falling back to {member.ToLogString()}");
                _sessionCollection.SelectedProfile = member;
            }
        }
        else if (probedSession != Current && reachable == true && !aborted && IsFallbackSession() && Current!.RetryGuid == null)
        {
            Log.Info($"The preferred {probedSession.Profile.ToLogString()} answers again.");
            Current.RetryGuid = Guid.NewGuid();
            await Current.OfferReconnectToPreferredProfileAsync(probedSession.Profile.Name);
        }

        OnSendCurrentState?.Invoke();
    }

    private Profile? PreferredProfile(string grouping) =>
        _sessionCollection.Profiles.Where(profile => profile.Grouping == grouping).MinBy(profile => profile.Priority);

    private ISessionLogic? Find(Profile profile) =>
        _sessionCollection.Sessions.Find(session => session.Profile.ExtractedId == profile.ExtractedId);

    private async Task<ISessionLogic> StartSessionAsync(Profile profile)
    {
        Log.Info($"Starting session for {profile.ToLogString()}");
        var sessionLogic = await _sessionLogicFactory.CreateAsync(profile);
        _sessionCollection.Sessions.Add(sessionLogic);
        return sessionLogic;
    }

    private void EndSession(ISessionLogic sessionLogic)
    {
        Log.Info($"Ending session for {sessionLogic.Profile.ToLogString()}");
        if (sessionLogic == _probedSession)
        {
            _profileSelection!.Cancel();
        }

        _sessionCollection.Sessions.Remove(sessionLogic);
        sessionLogic.Dispose();
    }

    private void DisposeSessions()
    {
        if (_sessionCollection.Sessions.Count == 0)
        {
            return;
        }

        _sessionCollection.CurrentSessionLogic = null;
        foreach (var sessionLogic in _sessionCollection.Sessions.ToList())
        {
            EndSession(sessionLogic);
        }

        OnSendCurrentState?.Invoke();
    }
}
