using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// One profile's session as the collection, the setup and the UI bridge see it.
/// </summary>
public interface ISessionLogic : IDisposable
{
    IActionCenter ActionCenter { get; }

    SessionDetailsHandler SessionDetailsHandler { get; }

    Profile Profile { get; }

    ConnectionStatus ConnectionStatus { get; }

    bool IsSuspended { get; }

    ControllerDefinedClientSettings ClientSettings { get; }

    string HelpUrl { get; }

    /// <summary>
    /// When this session's controller was last found unreachable (profile groups).
    /// </summary>
    DateTimeOffset UnavailableAt { get; set; }

    /// <summary>
    /// The id of this fallback session's offer to reconnect to the group's preferred profile; null
    /// until it is made.
    /// </summary>
    Guid? RetryGuid { get; set; }

    Task ProcessAsync(Time currentTime);

    Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime);

    Task<bool?> IsControllerReachable(CancellationToken cancellationToken);

    /// <summary>
    /// Offers the user to go back to the profile group's preferred profile.
    /// </summary>
    Task OfferReconnectToPreferredProfileAsync(string preferredProfileName);

    Task SuspendAsync(bool byPolicy = false);

    void Resume();

    void Logout(bool removeCredentials, ErrorMessage errorMessage = null);

    void PortalBannerShown();

    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);

    void AbortPendingUserActions(Type type);

    void LogExtraInfo(string systemTempDir);
}
