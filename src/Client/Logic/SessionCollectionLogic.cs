using Shared.Base.Types;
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
/// loop. The UI's session commands go to the current session.
/// </summary>
public class SessionCollectionLogic : IDisposable
{
    private readonly SessionCollection _sessionCollection;
    private readonly SessionLogicFactory _sessionLogicFactory;

    /// <summary>
    /// Set while the members of a profile group are probed for one that is reachable.
    /// </summary>
    private CancellationTokenSource? _profileSelection;

    public SessionCollectionLogic(SessionCollection sessionCollection, SessionLogicFactory sessionLogicFactory)
    {
        _sessionCollection = sessionCollection;
        _sessionLogicFactory = sessionLogicFactory;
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

        if (Current?.Profile.ExtractedId != selectedProfile.ExtractedId)
        {
            DisposeSessions();

            Log.Info($"Starting session for {selectedProfile.ToLogString()}");
            var sessionLogic = await _sessionLogicFactory.CreateAsync(selectedProfile);
            _sessionCollection.Sessions.Add(sessionLogic);
            _sessionCollection.CurrentSessionLogic = sessionLogic;

            OnProfileSelected?.Invoke(selectedProfile.ExtractedId);
            OnFinishProfileSwitch?.Invoke();
            OnSendCurrentState?.Invoke();
        }

        await Current!.ProcessAsync(currentTime);
        return true;
    }

    public bool IsFallbackSession()
    {
        if (Current?.Profile.Grouping == null)
        {
            return false;
        }

        throw new NotImplementedException("[connected]");
    }

    public DateTimeOffset GetFirstUnavailableAtAtInGroup() => throw new NotImplementedException("[connected]");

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

    private void DisposeSessions()
    {
        if (_sessionCollection.Sessions.Count == 0)
        {
            return;
        }

        _sessionCollection.CurrentSessionLogic = null;
        foreach (var sessionLogic in _sessionCollection.Sessions.ToList())
        {
            Log.Info($"Ending session for {sessionLogic.Profile.ToLogString()}");
            _sessionCollection.Sessions.Remove(sessionLogic);
            sessionLogic.Dispose();
        }

        OnSendCurrentState?.Invoke();
    }
}
