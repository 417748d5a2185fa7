using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

/// <summary>
/// The prompts to answer, one after the other, before one app opens.
/// </summary>
public class AppInteraction : IDisposable
{
    private readonly IUserActionInteractionProvider _provider;
    private readonly ClientAppStoreFetcher _fetcher;
    private readonly string _displayName;

    public AppInteraction(IUserActionInteractionProvider provider, ClientAppStoreFetcher fetcher, string displayName)
    {
        _provider = provider;
        _fetcher = fetcher;
        _displayName = displayName;
    }

    /// <summary>
    /// An app names no prompts to answer before it opens, so none is left.
    /// </summary>
    public bool InteractionsExists() => false;

    /// <summary>
    /// Posts the next prompt; the listener is told when the user has answered it. With none left,
    /// it is told at once.
    /// </summary>
    public Task PrepareNextInteractionAsync(IUserActionEndListener listener)
    {
        listener.UserActionFinished();
        return Task.CompletedTask;
    }

    /// <summary>
    /// True when a required prompt was refused, so the app must not open; no prompt, no refusal.
    /// </summary>
    public bool InteractionBlocked() => false;

    public string GetAppUri() => _fetcher.GetClientApp().Uri;

    public string GetAppDisplayName() => _displayName;

    public void Dispose()
    {
    }
}
