/*
 * Keeps a session's app shortcuts and opens the apps the user presses, doing all of this work in
 * whoever calls ProcessAsync. The action-center events (app pressed, app cancelled) and the app
 * source's site updates only add to concurrent queues, so they may fire on any thread.
 * ProcessAsync then empties the queues in a fixed order: site updates, then cancellations, then
 * presses, then it synchronizes pending interactions. Each site's app list in _appsBySite is
 * merged by UpdateShortcuts into both the store the interaction handler reads and a new shortcut
 * store given to the action center. Dispose removes the same delegates the constructor added.
 */
using System.Collections.Concurrent;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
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
    private readonly ClientAppSource _clientAppSource;
    private readonly ClientAppStore _clientAppStore = new();
    private readonly AppInteractionHandler _appInteractionHandler;
    private readonly ConcurrentQueue<string> _triggeredApps = new();
    private readonly ConcurrentQueue<string> _cancelledApps = new();
    private readonly ConcurrentQueue<(string SiteId, List<ClientApp> Apps)> _updatedApps = new();
    /// <summary>
    /// Only ParseEntitlementToken and ProcessAsync read or write this plain dictionary; the event
    /// handlers touch only the queues.
    /// </summary>
    private readonly Dictionary<string, List<ClientApp>> _appsBySite = new();

    public ClientAppLogic(IActionCenterSession actionCenter, IAppLauncher appLauncher,
        IUserActionInteractionProvider userActionInteractionProvider, ClientAppSource clientAppSource)
    {
        _actionCenter = actionCenter;
        _clientAppSource = clientAppSource;
        _appInteractionHandler = new AppInteractionHandler(_clientAppStore, userActionInteractionProvider, appLauncher);
        _actionCenter.OnAppTriggered += _triggeredApps.Enqueue;
        _actionCenter.OnAppCancelled += _cancelledApps.Enqueue;
        _clientAppSource.OnAppsUpdated += EnqueueAppsUpdate;
    }

    /// <summary>
    /// The apps of a session come with its entitlements, each site's apps until its gateway reports
    /// others.
    /// </summary>
    public void ParseEntitlementToken(IEnumerable<SiteEntitlements> siteEntitlements)
    {
        foreach (var entitlements in siteEntitlements)
        {
            Log.Debug($"Client apps: {entitlements.ToEntitlementLogString()}");
            // A site's entry is replaced as a whole with the apps of all its entitlements
            // flattened; if a site name repeats in the sequence, the later one wins.
            _appsBySite[entitlements.SiteName] = entitlements.Entitlements.SelectMany(entitlement => entitlement.Apps).ToList();
        }

        // Runs once after the loop, so even an empty sequence rebuilds the shortcuts from the
        // sites already held.
        UpdateShortcuts();
    }

    public async Task ProcessAsync()
    {
        // The rebuild is skipped when nothing was reported; several updates in one pass apply in
        // order (the last per site wins) and cause a single rebuild.
        if (!_updatedApps.IsEmpty)
        {
            while (_updatedApps.TryDequeue(out var update))
            {
                _appsBySite[update.SiteId] = update.Apps;
            }

            UpdateShortcuts();
        }

        // Cancellations are handled before any press queued in the same pass.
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
        _clientAppSource.OnAppsUpdated -= EnqueueAppsUpdate;
    }

    private void EnqueueAppsUpdate(string siteId, List<ClientApp> apps) => _updatedApps.Enqueue((siteId, apps));

    /// <summary>
    /// The store that apps are opened from and the shortcuts the UI shows hold the apps of every site.
    /// </summary>
    private void UpdateShortcuts()
    {
        var shortcuts = new AppShortcutStore();
        shortcuts.Apps.AddRange(_appsBySite.Values.SelectMany(apps => apps));
        // The store keeps one app per id, while the shortcut list keeps every entry, so duplicate
        // ids across sites show twice but open one app.
        _clientAppStore.Replace(shortcuts.Apps);
        _actionCenter.AppShortcutStore = shortcuts;
    }
}
