using System.Collections.Concurrent;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The app shortcuts of a signed-in session: an app the user presses is opened after its prompts
/// are answered; the work runs on the session's loop.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly IActionCenterSession _actionCenter;
    private readonly AppInteractionHandler _appInteractionHandler;
    private readonly ConcurrentQueue<string> _triggeredApps = new();
    private readonly ConcurrentQueue<string> _cancelledApps = new();

    public ClientAppLogic(IActionCenterSession actionCenter, IAppLauncher appLauncher,
        IUserActionInteractionProvider userActionInteractionProvider)
    {
        _actionCenter = actionCenter;
        _appInteractionHandler = new AppInteractionHandler(new ClientAppStore(), userActionInteractionProvider, appLauncher);
        _actionCenter.OnAppTriggered += _triggeredApps.Enqueue;
        _actionCenter.OnAppCancelled += _cancelledApps.Enqueue;
    }

    /// <summary>
    /// The apps of a session come with its entitlements; the entitlements the tokens carry name no
    /// app, so they are only logged.
    /// </summary>
    public void ParseEntitlementToken(IEnumerable<SiteEntitlements> siteEntitlements)
    {
        foreach (var entitlements in siteEntitlements)
        {
            Log.Debug($"Client apps: {entitlements.ToEntitlementLogString()}");
        }
    }

    public async Task ProcessAsync()
    {
        while (_cancelledApps.TryDequeue(out var id))
        {
            _appInteractionHandler.HandleAppCancelled(id);
        }

        while (_triggeredApps.TryDequeue(out var id))
        {
            try
            {
                await _appInteractionHandler.HandleAppPressedAsync(id);
            }
            catch (MissingIdException e)
            {
                Log.Warn(e.Message);
            }
        }

        await _appInteractionHandler.SynchronizeInteractionsAsync();
    }

    public void Dispose()
    {
        _actionCenter.OnAppTriggered -= _triggeredApps.Enqueue;
        _actionCenter.OnAppCancelled -= _cancelledApps.Enqueue;
    }
}
